// Replacement of the SDK's typed data set of recognition templates (table SrTemplate), serializable with
// BinaryFormatter as the Rules_UserTemplates setting holds it.
using System;
using System.Data;
using System.Runtime.Serialization;

namespace Zentevik.GALNENIA.SpeechExec.Recognition.Data
{
    [Serializable]
    public class DSTemplates : DataSet
    {
        public DSTemplates()
        {
            Tables.Add(new SrTemplateDataTable());
        }

        protected DSTemplates(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            var loaded = Tables["SrTemplate"];
            Tables.Clear();
            Tables.Add(new SrTemplateDataTable());
            for (int i = 0; loaded != null && i < loaded.Rows.Count; i++)
            {
                SrTemplate.Rows.Add(loaded.Rows[i].ItemArray);
            }
        }

        public SrTemplateDataTable SrTemplate => (SrTemplateDataTable)Tables["SrTemplate"];

        public class SrTemplateDataTable : DataTable
        {
            public SrTemplateDataTable()
                : base("SrTemplate")
            {
                Columns.Add("Author");
                Columns.Add("TemplatePath");
            }

            protected override Type GetRowType() => typeof(SrTemplateRow);

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new SrTemplateRow(builder);
        }

        public class SrTemplateRow : DataRow
        {
            internal SrTemplateRow(DataRowBuilder builder)
                : base(builder)
            {
            }
        }
    }
}

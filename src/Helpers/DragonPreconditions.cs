/*
 * Supplies the start-up checks for the Dragon-based recognition server as two arrays of delegates.
 * Blocking checks each return an SRServerPrecondition. Non-blocking checks append their results to
 * a list passed in. Several checks turn exceptions into a Blocking result instead of throwing. The
 * checks read Dragon state through SingletonManager and settings through UserSettingsController,
 * and the two profile folder checks depend on each other, so the order of the blocking array
 * matters.
 */
using EASendMail;
using Zentevik.GALNENIA.SpeechExec;
using Zentevik.GALNENIA.SpeechExec.Common;
using Zentevik.GALNENIA.SpeechExec.Common.Constants;
using Zentevik.GALNENIA.SpeechExec.Common.SystemSettings;
using Zentevik.GALNENIA.SpeechExec.Common.Utility;
using Zentevik.GALNENIA.SpeechExec.Recognition.Helpers;
using SpExec.Common.Profiles;
using SpExec.Common.Profiles.Delivery;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using SEESRServerCommon.Server.Settings;
using SEESRServerCommon.Server.Helpers;
using SEESRServerCommon.Server.Licensing;

namespace SEEDNSSrServerImpl.Helpers
{
    public class DragonPreconditions
    {
        public Func<SRServerPrecondition>[] GetBlockingPreconditionFunctions(SRServiceLicenseManager licenseManager)
        {
            // The helper keeps the license manager for the two license checks taken from it below.
            CommonPreconditions commonPreconditionHelper = new CommonPreconditions(licenseManager);
            
            // License settings are validated before a license is requested, and the Dragon engine
            // is created before the checks that read Dragon product and roaming information.
            return new Func<SRServerPrecondition>[]
            {
                CheckSRServerInputFolderValidity,
                commonPreconditionHelper.ValidateLicenseServerSettings,
                commonPreconditionHelper.RequestSRServiceLicense,
                CreateDragonEngineObject,
                CheckDMPE4EULocalCompatibility,
                CheckCustomDragonProfileFolderPathValidityIfFeatureIsEnabled // always call it after CheckDMPE4EULocalCompatibility!
            };
        }

        public Action<List<SRServerPrecondition>>[] GetNonBlockingPreconditionFunctions()
        {
            // Each of these records its outcome as steps in the list passed in rather than
            // returning it.
            return new Action<List<SRServerPrecondition>>[]
            {
                CheckEmailProfileValidity,
                CheckDictationPropertyDefinitions,
                CheckMailRegSettings
            };
        }

        public SRServerPrecondition CheckSRServerInputFolderValidity()
        {
            Trace.LogEnter(nameof(DragonPreconditions), nameof(CheckSRServerInputFolderValidity));

            // The folder check needs no license manager, so the helper is built with null.
            CommonPreconditions commonPreconditionHelper = new CommonPreconditions(null);

            // The folder checked is the one stored under the SR_QueueForEnterpriseFolder setting.
            return commonPreconditionHelper.CheckSRServerInputFolderValidity(SettingIDs.SR_QueueForEnterpriseFolder);
        }

        private SRServerPrecondition CheckDMPE4EULocalCompatibility()
        {
            Trace.LogEnter(nameof(DragonPreconditions), nameof(CheckDMPE4EULocalCompatibility));
            
            string rule = "Check if DMPE4 non-US version is detected that the required 'use custom Dragon profile folder path' setting is enabled";
            
            try
            {
                // Only the non-US DMPE 4 edition without roaming requires the custom profile
                // folder setting; any other installation passes this check.
                var isDragonDMPE4EUAndRunningInlocal = IsDragonDMPE4EUAndRunningInlocal();
                Trace.LogUsage("IsDragonDMPE4EUAndRunningInlocal = " + isDragonDMPE4EUAndRunningInlocal.ToString());

                if (isDragonDMPE4EUAndRunningInlocal)
                {
                    var useCustomDragonProfileFolderPathForSrServer = UserSettingsController.I.GetBoolItem(SettingIDs.SR_Server_Dragon_UseCustomDragonProfileFolderPath).BoolValue;
                    Trace.LogUsage("UseCustomDragonProfileFolderPathForSrServer: " + useCustomDragonProfileFolderPathForSrServer.ToString());
                    
                    if (!useCustomDragonProfileFolderPathForSrServer)
                    {
                        return new SRServerPrecondition(rule, PreconditionStatus.Blocking, new Exception("DMPE 4 non-US version detected in local mode, but 'use custom Dragon profile folder path' is not enabled!"));
                    }
                }
            }
            catch (Exception e)
            {
                // A failure while reading the Dragon environment or the setting becomes a Blocking
                // result that carries the exception.
                return new SRServerPrecondition(rule, PreconditionStatus.Blocking, e);
            }

            return new SRServerPrecondition(rule, PreconditionStatus.Ok, null);
        }

        private SRServerPrecondition CheckCustomDragonProfileFolderPathValidityIfFeatureIsEnabled()
        {
            Trace.LogEnter(nameof(DragonPreconditions), nameof(CheckCustomDragonProfileFolderPathValidityIfFeatureIsEnabled));

            string rule = "Check the validity of the custom Dragon profile folder path if the feature is enabled";

            try
            {
                var isDragonDMPE4EUAndRunningInlocal = IsDragonDMPE4EUAndRunningInlocal();
                Trace.LogUsage("IsDragonDMPE4EUAndRunningInlocal = " + isDragonDMPE4EUAndRunningInlocal.ToString());
                
                var useCustomDragonProfileFolderPathForSrServer = UserSettingsController.I.GetBoolItem(SettingIDs.SR_Server_Dragon_UseCustomDragonProfileFolderPath).BoolValue;
                Trace.LogDebug("UseCustomDragonProfileFolderPathForSrServer: " + useCustomDragonProfileFolderPathForSrServer.ToString());
                
                // The path is validated only when both conditions hold, the case
                // CheckDMPE4EULocalCompatibility requires; otherwise the check passes without
                // reading the path.
                if (isDragonDMPE4EUAndRunningInlocal && useCustomDragonProfileFolderPathForSrServer)
                {
                    var customDragonProfileFolderPath = UserSettingsController.I.GetStringItem(SettingIDs.SR_Server_Dragon_CustomDragonProfileFolderPath).Value;
                    // A directory that does not exist or cannot be reached yields Blocking; the
                    // path is logged only after it has passed.
                    if (!DirectoryHelper.directoryExistsWithTimeout(customDragonProfileFolderPath))
                    {
                        return new SRServerPrecondition(rule, PreconditionStatus.Blocking, new Exception("Custom Dragon profile folder path is enabled, but the set path is invalid / unreachable!"));
                    }
                    Trace.LogUsage("CustomDragonProfileFolderPathForSRServer: " + customDragonProfileFolderPath);
                }
            }
            catch (Exception e)
            {
                return new SRServerPrecondition(rule, PreconditionStatus.Blocking, e);
            }

            return new SRServerPrecondition(rule, PreconditionStatus.Ok, null);
        }

        private bool IsDragonDMPE4EUAndRunningInlocal()
        {
            Trace.LogEnter(nameof(DragonPreconditions), nameof(IsDragonDMPE4EUAndRunningInlocal));
            
            // All three must hold: the product is DMPE 4, its version is the EU one, and roaming
            // is not in use.
            if (SingletonManager.DragonEnvironment.DragonProductInfo.DragonProduct == Zentevik.GALNENIA.SpeechExec.Recognition.Dragon.ProductInfo.DragonProductType.DMPE4 && SingletonManager.DragonEnvironment.DragonProductInfo.IsDMPE4VersionEU && !SingletonManager.DragonWrapper.IsRoamingUsed)
            {
                Trace.LogUsage("Inner - IsDragonDMPE4EUAndRunningInlocal = true");
                return true;
            }
            
            Trace.LogUsage("Inner - IsDragonDMPE4EUAndRunningInlocal = false");
            return false;
        }

        private SRServerPrecondition CreateDragonEngineObject()
        {
            Trace.LogEnter(nameof(DragonPreconditions), nameof(CreateDragonEngineObject));
            string rule = "Creating a Dragon engine object to test whether Dragon is available";

            try
            {
                // Any exception from creating the engine marks Dragon as unavailable with a
                // Blocking result.
                SingletonManager.DragonWrapper.InitializeEngine();
            }
            catch (Exception e)
            {
                return new SRServerPrecondition(rule, PreconditionStatus.Blocking, e);
            }
            return new SRServerPrecondition(rule, PreconditionStatus.Ok, null);
        }

        private void CheckEmailProfileValidity(List<SRServerPrecondition> prereqs)
        {
            Trace.LogEnter(nameof(DragonPreconditions), nameof(CheckEmailProfileValidity));

            string rule = "Check if an SMTP email delivery profile is specified in user settings with the name: SRServer_SMTP";
            ProfileCollection emailProfiles = UserSettingsController.I.GetProfileColl(SettingIDs.WL_EMailProfiles);
            // Without a profile collection or a profile named SRServer_SMTP, one Blocking step is
            // added and the connection test is skipped.
            if (emailProfiles == null || !emailProfiles.Exists("SRServer_SMTP"))
            {
                CommonPreconditions.AddStep(prereqs, rule, PreconditionStatus.Blocking, null);
                return;
            }
            // The presence check is recorded as Ok before the second rule, so a profile that
            // exists produces two steps.
            CommonPreconditions.AddStep(prereqs, rule, PreconditionStatus.Ok, null);
            
            rule = "Try to perform a logon to the specified SMTP email server";
            EMailProfileBase emailProfile = emailProfiles["SRServer_SMTP"] as EMailProfileBase;
            
            try
            {
                DeliveryHelper deliveryHelper = new DeliveryHelper();
                deliveryHelper.TestConnection(emailProfile);
                CommonPreconditions.AddStep(prereqs, rule, PreconditionStatus.Ok, null);
            }
            catch (Exception ex)
            {
                // A failed logon is recorded as Blocking with an SmtpServerException built from
                // the original HResult, as text, and its message.
                CommonPreconditions.AddStep(prereqs, rule, PreconditionStatus.Blocking, new SmtpServerException(ex.HResult.ToString(), ex.Message));
            }
        }

        private void CheckDictationPropertyDefinitions(List<SRServerPrecondition> prereqs)
        {
            Trace.LogEnter(nameof(DragonPreconditions), nameof(CheckDictationPropertyDefinitions));

            // Both property names are checked by the shared helper, which receives the same step
            // list.
            string[] dictProps = new string[] { "SRServerRecognitionResultCode", "SRServerRecognitionResultText" };

            var commonPreconditionHelper = new CommonPreconditions(null);
            commonPreconditionHelper.CheckDictationPropertyDefinitions(dictProps, prereqs);
        }

        private void CheckMailRegSettings(List<SRServerPrecondition> prereqs)
        {
            Trace.LogEnter(nameof(DragonPreconditions), nameof(CheckMailRegSettings));

            string rule = "Check mail registry settings";
            var settings = MailRegistrySettings.Instance;
            // If the registry settings cannot be read, a single Blocking step is added and nothing
            // is logged.
            if (settings.Read())
            {
                bool hasAdminEmails = !string.IsNullOrWhiteSpace(settings.AdminEmails);
                bool hasCommunicationLanguageCode = !string.IsNullOrWhiteSpace(settings.CommunicationLanguageCode);

                // Only the admin address list decides this step; it needs at least one
                // non-whitespace character.
                if (hasAdminEmails)
                {
                    CommonPreconditions.AddStep(prereqs, rule, PreconditionStatus.Ok, null);
                }
                else
                {
                    CommonPreconditions.AddStep(prereqs, rule, PreconditionStatus.Blocking, null);
                }

                Trace.Log("AdminEmails=" + settings.AdminEmails);
                // The language code never affects the result; a missing value is only noted in the
                // log.
                if (hasCommunicationLanguageCode)
                {
                    Trace.Log("CommunicationLanguageCode=" + settings.CommunicationLanguageCode);
                }
                else
                {
                    Trace.Log("CommunicationLanguageCode is not set, using default value: en-US");
                }
            }
            else
            {
                CommonPreconditions.AddStep(prereqs, rule, PreconditionStatus.Blocking, null);
            }
        }
    }
}

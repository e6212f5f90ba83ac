/*
 * Entry point that the setup host calls for each stage, dispatching on the stage. Initialization
 * runs the activation server check in fully interactive installs, and feature configuration then
 * adds the warning page when that check produced output. Pre-install, pre-repair and pre-uninstall
 * stop the activation service and its processes. After install, if auto renewal is to be disabled,
 * the registry value is written once the installed MSI version matches the product's revision. The
 * stage objects and the flag are static fields shared across calls.
 */
using System;
using IRockwellSetup;
using Microsoft.Win32;

namespace CommonInstallPlugin
{
    public class Plugin
    {
        /// <summary>
        /// Set on each call before use; WriteToLog reads PluginCallback from here.
        /// </summary>
        static public IRockwellSetupStage PluginStage;
        static public IRockwellSetupCallback PluginCallback;
        static public IRockwellSetupProduct PluginProduct;
        /// <summary>
        /// Once set to true it stays true for every later stage, since nothing here resets it.
        /// </summary>
        static public bool DisableAutoRenew = false;

        public bool PerformRockwellSetupAction(IRockwellSetupStage pStage, IRockwellSetupCallback pCallback, IRockwellSetupProduct pProduct)
        {
            PluginStage = pStage;
            PluginCallback = pCallback;
            PluginProduct = pProduct;

            string value = string.Empty;
            // Only the exact lowercase text true turns the flag on; any other value leaves it as
            // it was.
            pProduct.GetPluginParameter("DisableAutoRenew", UnattendedParamType.SECL_Option, ref value, true);
            if (!DisableAutoRenew && value.CompareTo("true") == 0)
            {
                DisableAutoRenew = true;
            }
            
            bool bSuccess = true;
            InstallUIMode eUIMode = pCallback.GetInstallUIMode();

            if (pStage.IsStage_Initialize())
            {
                // Skipped in record, playback and not fully interactive UI modes, so the server
                // output stays empty and no page is added later.
                if (!pCallback.IsRecordMode() && !pCallback.IsPlaybackMode() && eUIMode == InstallUIMode.FullInteraction)
                {
                    this.WriteToLog("Check activation servers.");
                    bSuccess = FTAServerManager.CheckActivationServers(pCallback);
                }

                return bSuccess;
            }
            if (pStage.IsStage_PreUninstall())
            {
                FTAServerManager.StopFTAService(pCallback);
                return bSuccess;
            }
            if (pStage.IsStage_PreRepair())
            {
                FTAServerManager.StopFTAService(pCallback);
                return bSuccess;
            }

            if (pStage.IsStage_PreConfigureFeatures())
            {
                if (!pCallback.IsRecordMode() && !pCallback.IsPlaybackMode() && eUIMode == InstallUIMode.FullInteraction
                    && !string.IsNullOrEmpty(FTAServerManager.GetServerNames()))
                {
                    this.AddPlugPages(pProduct);
                }

                return bSuccess;
            }

            if (pStage.IsStage_PreInstall())
            {
                FTAServerManager.StopFTAService(pCallback);
                return bSuccess;
            }

            if (pStage.IsStage_PostInstall())
            {
                // Disable auto renew.
                if (DisableAutoRenew == true)
                {
                    string strProductCode = pProduct.GetProductCode();
                    int iMajorRevision = pProduct.GetMajorRevision();
                    int iMinorRevision = pProduct.GetMinorRevision();
                    string strVersion = string.Empty;
                    // The minor revision is padded to two digits: major 6 with minor 1 gives 6.01,
                    // and minor 12 gives 6.12.
                    if (iMinorRevision < 10)
                    {
                        strVersion = iMajorRevision.ToString() + ".0" + iMinorRevision;
                    }
                    else
                    {
                        strVersion = iMajorRevision.ToString() + "." + iMinorRevision;
                    }

                    // The registry is written only when the installed version starts with that
                    // text.
                    if (FTAServerManager.CheckForMsiProductOnBox(pCallback, strProductCode, strVersion) == true)
                    {
                        FTAServerManager.WriteAutoRenewToRegistry(pCallback);
                    }
                }
            
                return bSuccess;
            }

            // Stages not handled above succeed without any action.
            return bSuccess;
        }

        private void WriteToLog(string message)
        {
            PluginCallback.WriteToLog("[FTASetupPlugin]:\t" + message);
        }

        /// <summary>
        /// Creates a new page on each call and registers it with the product; always returns true.
        /// </summary>
        public bool AddPlugPages(IRockwellSetupProduct pProduct)
        {         
            IInstallPage pSecond = new FTAServerNotePage();
            pProduct.AddPluginPage(pSecond);

            return true;
        }       
    }
}

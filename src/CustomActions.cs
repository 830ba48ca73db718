/*
 * Installer custom actions. Two of them find earlier installs through the registry and remove them
 * with msiexec, asking the user first and repeating until the registry entry is gone. One raises
 * an Active Setup version number. Two fill and then act on a listbox of detected installations,
 * passing data through session properties: PopulateAcadListbox writes AI_LISTBOX_DATA, the user's
 * choice arrives as LISTBOX_ACAD, and EnableVCFeature turns that choice into feature states and
 * the ACAD, ACADNAME and ACADLOCATION properties.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;

namespace CustomActions
{
    public class CustomActions
    {
        [CustomAction]
        public static ActionResult RemoveOldVersionsSketchup(Session session)
        {
            // A null result means the key is missing, and is treated like an empty ProductName. A
            // non-empty name means the old product is still registered.
            object productNameVal = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Installer\Products\C374C1DD1A6BE4F4DB3841AA09CAC69B", "ProductName", "");
            string productInfo = "";
            if (productNameVal != null)
            {
                productInfo = (string)productNameVal;
            }
            
            // The loop repeats until the registry no longer shows the product. If the uninstall
            // fails or is cancelled, the value stays and the user is asked again.
            while (productInfo.Length > 0)
            {
                if(MessageBox.Show("Old Jaltazo4SketchUp version found, in order to continue you must uninstall it. Do You want to do it now?", "Old Jaltazo4SketchUp Version found", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.No)
                {
                    // Declining ends the action with UserExit, which stops the installation.
                    return ActionResult.UserExit;
                }        	    
                Process process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"))
                {
                    Arguments = "/passive /x {DD1C473C-B6A1-4F4E-BD83-14AA90AC6CB9}"
                });
                // The registry is checked again only after msiexec has exited.
                process.WaitForExit();
            
                productNameVal = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Installer\Products\C374C1DD1A6BE4F4DB3841AA09CAC69B", "ProductName", "");
                productInfo = "";
                if (productNameVal != null)
                {
                    productInfo = (string)productNameVal;
                }                    
            }
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult RemoveOldVersions(Session session)
        {
            // Product codes are checked in array order. RemoveOld handles each one.
            string[] guids = { "{6DDD8F06-8519-45CC-B887-408935CEF3BA}", "{E9FF4E9F-EBA5-416C-8B3C-B1712D7CCDE1}", "{BDAA9CF6-BEBE-45A5-A9A0-CFD08A031B8B}", "{200FB63A-4512-4B68-9BD5-4DF8ACBE3197}", "{FD186CF8-67B5-4F3E-BCD0-F730F0670940}" };
            foreach (string guid in guids)
            {
                ActionResult result=RemoveOld(guid);
                // Processing stops at the first code that does not return Success. For example,
                // UserExit on the second code leaves the last three unchecked.
                if (result != ActionResult.Success)
                {
                    return result;
                }
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Removes one product whose Uninstall key has a non-empty UninstallString. The string is
        /// only tested for presence: removal always goes through msiexec with the product code
        /// itself.
        /// </summary>
        private static ActionResult RemoveOld(string guid)
        {            
            object uninstallStringVal = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\"+ guid, "UninstallString", "");
            string uninstallString = "";
            if (uninstallStringVal != null)
            {
                uninstallString = (string)uninstallStringVal;
            }
            
            // If the key is absent, the loop body never runs and the result is Success without a
            // prompt.
            while (uninstallString.Length > 0)
            {
                if(MessageBox.Show("Old Jaltazo version found, in order to continue you must uninstall it. Do You want to do it now?", "Old Jaltazo Version found", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.No)
                {
                    return ActionResult.UserExit;
                }        	    
                Process process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"))
                {
                    Arguments = "/passive /x "+guid
                });
                process.WaitForExit();
            
                uninstallStringVal = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + guid, "UninstallString", "");
                uninstallString = "";
                if (uninstallStringVal != null)
                {
                    uninstallString = (string)uninstallStringVal;
                }                    
            }
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult UpdateActiveSetup(Session session)
        {
            try
            {
                // The component key comes from CustomActionData, not from a normal property, so
                // this action reads it that way.
                string uuid= session["CustomActionData"];

                int activeSetupVersion = 1;
                try
                {
                    // GetValue returns null when the key is missing and "0" when only the value is
                    // missing. Convert.ToInt32 turns both into 0, so the result becomes 1. An
                    // existing "3" becomes 4.
                    activeSetupVersion = Convert.ToInt32(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Active Setup\Installed Components\"+ uuid, "Version", "0"));
                    activeSetupVersion = activeSetupVersion + 1;
                }
                catch
                {
                    // A value that is not an integer, such as "1.2", throws here and the count
                    // restarts at 1.
                    activeSetupVersion = 1;
                }

                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Active Setup\Installed Components\" + uuid, "Version", activeSetupVersion.ToString(), RegistryValueKind.String);
                // The same number is written under the current user's hive, so both hives hold
                // equal versions.
                Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Active Setup\Installed Components\" + uuid, "Version", activeSetupVersion.ToString(), RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                // Any registry failure is logged and reported as Failure.
                session.Log(ex.ToString());
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult EnableVCFeature(Session session)
        {
            session.Log("Begin EnableVCFeature");

            // With no selection, the action returns Success without changing any property or
            // feature.
            if (session["LISTBOX_ACAD"] == null || session["LISTBOX_ACAD"].Length == 0)
            {
                return ActionResult.Success;
            }            
            
            // The selection is a registry path below HKLM\SOFTWARE. It is copied to ACAD so the
            // lookups below can use it.
            session["ACAD"] = session["LISTBOX_ACAD"];

            // The Contains checks run in order, and only the first match sets features. R23.0 and
            // R23.1 request the same pair of features. Other paths request nothing but still get
            // the name and location read.
            if (session["LISTBOX_ACAD"].Contains(@"Autodesk\AutoCAD\R22.0"))
            {
                session.Features["Feature_vc140"].RequestState = InstallState.Local;
                session.Features["Feature_vc140_ACAD2018"].RequestState = InstallState.Local;
            }
            else if (session["LISTBOX_ACAD"].Contains(@"Autodesk\AutoCAD\R23.0"))
            {
                session.Features["Feature_vc140"].RequestState = InstallState.Local;                
                session.Features["Feature_vc140_ACAD2019"].RequestState = InstallState.Local;
            }
            else if (session["LISTBOX_ACAD"].Contains(@"Autodesk\AutoCAD\R23.1"))
            {
                session.Features["Feature_vc140"].RequestState = InstallState.Local;
                session.Features["Feature_vc140_ACAD2019"].RequestState = InstallState.Local;
            }
            
            // Both values are read from the selected key, with an empty string as the default when
            // the value is missing.
            session["ACADNAME"] = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\" + session["ACAD"], "ProductNameGlob", "");
            session["ACADLOCATION"] = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\" + session["ACAD"], "AcadLocation", "");
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult PopulateAcadListbox(Session session)
        {
            session.Log("Begin PopulateAcadListbox");
            // The three lists form a grid of 3 × 33 × 14 = 1386 candidate registry keys.
            List<string> yearsGlob = new List<string>();
            List<string> langGlob = new List<string>();
            List<string> productGlob = new List<string>();

            yearsGlob.Add("22.0");
            yearsGlob.Add("23.0");
            yearsGlob.Add("23.1");

            langGlob.Add(@"409");
            langGlob.Add(@"407");
            langGlob.Add(@"40C");
            langGlob.Add(@"410");
            langGlob.Add(@"40A");
            langGlob.Add(@"415");
            langGlob.Add(@"40E");
            langGlob.Add(@"405");
            langGlob.Add(@"419");
            langGlob.Add(@"416");
            langGlob.Add(@"804");
            langGlob.Add(@"404");
            langGlob.Add(@"412");
            langGlob.Add(@"411");

            productGlob.Add("1000");
            productGlob.Add("1001");
            productGlob.Add("1002");
            productGlob.Add("1004");
            productGlob.Add("1005");
            productGlob.Add("1006");
            productGlob.Add("1007");
            productGlob.Add("1008");
            productGlob.Add("1016");
            productGlob.Add("1017");
            productGlob.Add("1030");
            productGlob.Add("2000");
            productGlob.Add("2001");
            productGlob.Add("2002");
            productGlob.Add("2004");
            productGlob.Add("2005");
            productGlob.Add("2006");
            productGlob.Add("2007");
            productGlob.Add("2008");
            productGlob.Add("2016");
            productGlob.Add("2017");
            productGlob.Add("2030");
            productGlob.Add("3000");
            productGlob.Add("3001");
            productGlob.Add("3002");
            productGlob.Add("3004");
            productGlob.Add("3005");
            productGlob.Add("3006");
            productGlob.Add("3007");
            productGlob.Add("3008");
            productGlob.Add("3016");
            productGlob.Add("3017");
            productGlob.Add("3030");

            // The data string starts with the target property name. Each installation found then
            // appends one item.
            session["AI_LISTBOX_DATA"] = "LISTBOX_ACAD";
            foreach (string year in yearsGlob)
            {
                foreach (string product in productGlob)
                {
                    foreach (string lang in langGlob)
                    {
                        // For example, year "22.0", product "1001" and lang "409" give
                        // Autodesk\AutoCAD\R22.0\ACAD-1001:409.
                        string nameSoft = "Autodesk\\AutoCAD\\R"+year+"\\ACAD-"+product+":"+lang;
                        string name = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\" + nameSoft, "ProductName", "");
                        // Null (missing key) and empty ProductName are both skipped, so only keys
                        // that are present and named are listed.
                        if (name != null && name.Length > 0)
                        {
                            // Each item is "|path#name". The path is the value later read back as
                            // LISTBOX_ACAD, and the name is the text shown to the user.
                            session["AI_LISTBOX_DATA"] += "|" + nameSoft + "#" + name;
                        }
                    }
                }
            }

            return ActionResult.Success;
        }
    }
}

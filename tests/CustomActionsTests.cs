/*
 * Runs the custom actions against the machine's registry. Each test writes the keys an action
 * reads, calls it with a fresh Session and checks the properties, feature requests or registry
 * values it leaves. The keys are deleted in a finally block, so a failed assertion does not leave
 * them behind. Actions that may show a message box are called inside a using on Answer, and
 * disposing the timer there stops it if no box opened.
 */
using System;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace CustomActions.Tests
{
    // One class, so that xunit runs these tests one after another: several show a message box, and
    // all of them write to the one registry.
    public class CustomActionsTests
    {
        private const string AcadKey = @"SOFTWARE\Autodesk\AutoCAD";
        private const string ActiveSetupKey = @"SOFTWARE\Microsoft\Active Setup\Installed Components\{0A5C9D4E-1B2F-4C3D-8E7F-6A5B4C3D2E1F}";
        private const string SketchupKey = @"Software\Microsoft\Installer\Products\C374C1DD1A6BE4F4DB3841AA09CAC69B";
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{200FB63A-4512-4B68-9BD5-4DF8ACBE3197}";

        // Clicks the given button of the message box as soon as one is open.
        private static Timer Answer(string button)
        {
            // A Windows Forms timer ticks on the message loop, so it keeps firing every 100 ms
            // while a message box's own modal loop waits for a click.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms)
                {
                    // Only the form's direct child controls are searched, and "&" is dropped from
                    // their text so a mnemonic caption such as "&No" matches "No".
                    foreach (Control control in form.Controls)
                    {
                        if (control is Button && control.Text.Replace("&", "") == button)
                        {
                            // Stopping before the click keeps a later tick from clicking a second
                            // box, and the return ends the scan of the remaining forms.
                            timer.Stop();
                            ((Button)control).PerformClick();
                            return;
                        }
                    }
                }
            };
            timer.Start();
            return timer;
        }

        private static void Write(RegistryKey root, string key, string name, string value)
        {
            // CreateSubKey opens the key if it exists or creates it along with any missing
            // parents; the using closes the handle before the action reads the key.
            using (RegistryKey created = root.CreateSubKey(key))
            {
                created.SetValue(name, value);
            }
        }

        [Fact]
        public void PopulateAcadListboxListsReleasesWithProductNameInProbeOrder()
        {
            Write(Registry.LocalMachine, AcadKey + @"\R23.1\ACAD-1001:409", "ProductName", "AutoCAD 2019.1");
            Write(Registry.LocalMachine, AcadKey + @"\R22.0\ACAD-2030:407", "ProductName", "AutoCAD 2018");
            // This release has an AcadLocation but no ProductName, and the expected list below
            // leaves it out.
            Write(Registry.LocalMachine, AcadKey + @"\R22.0\ACAD-1000:409", "AcadLocation", "none");
            try
            {
                Session session = new Session();
                Assert.Equal(ActionResult.Success, CustomActions.PopulateAcadListbox(session));
                // The entries are expected as key path, then "#", then product name, joined by "|"
                // after the LISTBOX_ACAD prefix; R22.0 comes before R23.1 even though R23.1 was
                // written first.
                Assert.Equal(@"LISTBOX_ACAD|Autodesk\AutoCAD\R22.0\ACAD-2030:407#AutoCAD 2018|Autodesk\AutoCAD\R23.1\ACAD-1001:409#AutoCAD 2019.1", session["AI_LISTBOX_DATA"]);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(AcadKey);
            }
        }

        [Fact]
        public void EnableVCFeatureRequestsTheFeaturesOfTheChosenRelease()
        {
            // The value is stored under the name ProductNameGlob, yet ACADNAME is expected to
            // equal it.
            Write(Registry.LocalMachine, AcadKey + @"\R23.0\ACAD-1001:409", "ProductNameGlob", "AutoCAD 2019");
            Write(Registry.LocalMachine, AcadKey + @"\R23.0\ACAD-1001:409", "AcadLocation", @"C:\AutoCAD 2019");
            try
            {
                Session session = new Session();
                session["LISTBOX_ACAD"] = @"Autodesk\AutoCAD\R23.0\ACAD-1001:409";
                Assert.Equal(ActionResult.Success, CustomActions.EnableVCFeature(session));
                Assert.Equal(@"Autodesk\AutoCAD\R23.0\ACAD-1001:409", session["ACAD"]);
                Assert.Equal("AutoCAD 2019", session["ACADNAME"]);
                Assert.Equal(@"C:\AutoCAD 2019", session["ACADLOCATION"]);
                Assert.Equal(InstallState.Local, session.Features["Feature_vc140"].RequestState);
                Assert.Equal(InstallState.Local, session.Features["Feature_vc140_ACAD2019"].RequestState);
                // NotEqual is used because a feature that was never requested reads as the default
                // InstallState, which is 0 and not Local.
                Assert.NotEqual(InstallState.Local, session.Features["Feature_vc140_ACAD2018"].RequestState);

                // Each case gets a new Session so that feature requests from the previous case do
                // not carry over.
                session = new Session();
                session["LISTBOX_ACAD"] = @"Autodesk\AutoCAD\R22.0\ACAD-1001:409";
                CustomActions.EnableVCFeature(session);
                Assert.Equal(InstallState.Local, session.Features["Feature_vc140_ACAD2018"].RequestState);
                Assert.NotEqual(InstallState.Local, session.Features["Feature_vc140_ACAD2019"].RequestState);

                session = new Session();
                // An empty selection is expected to succeed while leaving ACAD empty and
                // requesting no feature.
                session["LISTBOX_ACAD"] = "";
                Assert.Equal(ActionResult.Success, CustomActions.EnableVCFeature(session));
                Assert.Equal("", session["ACAD"]);
                Assert.NotEqual(InstallState.Local, session.Features["Feature_vc140"].RequestState);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(AcadKey);
            }
        }

        [Fact]
        public void UpdateActiveSetupBumpsTheVersionOrRestartsAtOne()
        {
            Session session = new Session();
            // The action reads the component GUID from CustomActionData, and it matches the last
            // part of ActiveSetupKey.
            session["CustomActionData"] = "{0A5C9D4E-1B2F-4C3D-8E7F-6A5B4C3D2E1F}";
            try
            {
                // Version "4" is expected to become "5" under both LocalMachine and CurrentUser.
                Write(Registry.LocalMachine, ActiveSetupKey, "Version", "4");
                Assert.Equal(ActionResult.Success, CustomActions.UpdateActiveSetup(session));
                Assert.Equal("5", Registry.LocalMachine.OpenSubKey(ActiveSetupKey).GetValue("Version"));
                Assert.Equal("5", Registry.CurrentUser.OpenSubKey(ActiveSetupKey).GetValue("Version"));

                // "4.1" is not a whole number, so the version is expected to restart at "1".
                Write(Registry.LocalMachine, ActiveSetupKey, "Version", "4.1");
                Assert.Equal(ActionResult.Success, CustomActions.UpdateActiveSetup(session));
                Assert.Equal("1", Registry.LocalMachine.OpenSubKey(ActiveSetupKey).GetValue("Version"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(ActiveSetupKey);
                Registry.CurrentUser.DeleteSubKeyTree(ActiveSetupKey);
            }
        }

        // Nothing registered: Success with no prompt. The product registered: a prompt, and "No" gives
        // UserExit.
        private static void AssertAsksOnlyWhenRegistered(Func<Session, ActionResult> action, RegistryKey root, string key, string name)
        {
            using (Answer("No"))
            {
                Assert.Equal(ActionResult.Success, action(new Session()));
            }
            // The value's text does not matter, only that the named value exists under the key.
            Write(root, key, name, "Old version");
            try
            {
                using (Answer("No"))
                {
                    Assert.Equal(ActionResult.UserExit, action(new Session()));
                }
            }
            finally
            {
                root.DeleteSubKeyTree(key);
            }
        }

        [Fact]
        public void RemoveOldVersionsSketchupAsksOnlyWhenRegisteredAndNoExits()
        {
            // The Sketchup check reads its key from CurrentUser under the name ProductName.
            AssertAsksOnlyWhenRegistered(CustomActions.RemoveOldVersionsSketchup, Registry.CurrentUser, SketchupKey, "ProductName");
        }

        [Fact]
        public void RemoveOldVersionsAsksOnlyWhenRegisteredAndNoExits()
        {
            // This check reads its key from LocalMachine under the name UninstallString.
            AssertAsksOnlyWhenRegistered(CustomActions.RemoveOldVersions, Registry.LocalMachine, UninstallKey, "UninstallString");
        }
    }
}

/*
 * Tests SerialKey against licences kept as string values under HKCU\Share\<name>. Store writes
 * them directly, and Delete removes them in a finally block, so each test starts empty under its
 * own name. Dates are built from today, so the day counts hold on any run. The renewal test needs
 * the local listener on port 1433, whose queries return no rows, and a timer that closes the
 * message form Renew opens.
 */
using System;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Delta_SerialGenerator.Tests
{
    public class SerialKeyTests
    {
        static string Today(int days)
        {
            // Same dd-MMM-yyyy text as the stored dates; for example, Today(-3) is three days
            // before today.
            return DateTime.Now.AddDays(days).ToString("dd-MMM-yyyy");
        }

        // Stores a licence under Share\<name> as Renew writes it.
        static RegistryKey Store(string name, string currDate, string leftDays)
        {
            // CreateSubKey also opens an existing key, so calling Store again overwrites the same
            // values in place.
            RegistryKey checkkey = Registry.CurrentUser.CreateSubKey("Share\\" + name);
            checkkey.SetValue("SerialKey", "QWER1-ASDF2-ZXCV3-TYUI4-GHJK5");
            checkkey.SetValue("IssueDate", "01-Mar-2026");
            checkkey.SetValue("CurrDate", currDate);
            checkkey.SetValue("Days", "30");
            checkkey.SetValue("LeftDays", leftDays);
            return checkkey;
        }

        static void Delete(string name)
        {
            // False keeps this from throwing when the test stored nothing.
            Registry.CurrentUser.DeleteSubKeyTree("Share\\" + name, false);
        }

        [Fact]
        public void RandomSerialMakesGroupsOfFourCapitalsAndADigit()
        {
            Assert.Matches("^([A-Z]{4}[0-9]-){4}[A-Z]{4}[0-9]$", new SerialKey().RandomSerial(5));
        }

        [Fact]
        public void IsExpireWithoutLicenceWithDaysLeftAndWithNone()
        {
            SerialKey key = new SerialKey();
            try
            {
                Assert.True(key.IsExpire("TestIsExpire"));
                Store("TestIsExpire", Today(0), "5");
                Assert.False(key.IsExpire("TestIsExpire"));
                // Zero days left counts as expired, and so does a CurrDate that is not a date.
                Store("TestIsExpire", Today(0), "0");
                Assert.True(key.IsExpire("TestIsExpire"));
                Store("TestIsExpire", "no date", "5");
                Assert.True(key.IsExpire("TestIsExpire"));
            }
            finally { Delete("TestIsExpire"); }
        }

        [Fact]
        public void RemainingdaysCountsTheDaysGoneDown()
        {
            try
            {
                RegistryKey checkkey = Store("TestRemaining", Today(-3), "10");
                // The first call returns the stored 10 but writes back 10 - 3 = 7 and moves
                // CurrDate to today; the second call finds no days gone and returns 7.
                Assert.Equal(10, new SerialKey().Remainingdays("TestRemaining"));
                Assert.Equal("7", checkkey.GetValue("LeftDays"));
                Assert.Equal(Today(0), checkkey.GetValue("CurrDate"));
                Assert.Equal(7, new SerialKey().Remainingdays("TestRemaining"));
                Assert.Equal("7", checkkey.GetValue("LeftDays"));
            }
            finally { Delete("TestRemaining"); }
        }

        [Fact]
        public void SetdataShowsTheStoredLicenceOrTheDefaults()
        {
            try
            {
                SerialKey key = new SerialKey();
                key.setdata("TestSetdata");
                Assert.Equal("XXXXX-XXXXX-XXXXX-XXXXX-XXXXX", key.ActivatedKey);
                Assert.Equal("You need to register your software", key.Description);
                Store("TestSetdata", Today(0), "12");
                key.setdata("TestSetdata");
                Assert.Equal("QWER1-ASDF2-ZXCV3-TYUI4-GHJK5", key.ActivatedKey);
                Assert.Equal("01-Mar-2026", key.ActivationDate);
                // IssueDate 01-Mar-2026 plus Days 30 gives 31-Mar-2026, and the description takes
                // the 12 from LeftDays.
                Assert.Equal("31-Mar-2026", key.ExpireDate);
                Assert.Equal("You Licence Is Expired On 12 days", key.Description);
            }
            finally { Delete("TestSetdata"); }
        }

        [Fact]
        public void RenewRefusesAKeyTheServerDoesNotHold()
        {
            // Binding throws SocketException when the port is already held, and the listener
            // already running then answers instead.
            try { LicensingServer.Program.Listen(); }
            catch (SocketException) { } // the stand-in runs already
            string shown = null;
            // This Forms timer ticks only while a message loop runs, here the one that keeps going
            // while Renew waits on its message form.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms)
                {
                    // Only the message form has the private msgbox_text field; closing that form
                    // lets Renew return.
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text == null) continue;
                    shown = (string)text.GetValue(form);
                    form.Close();
                    break;
                }
            };
            SerialKey key = new SerialKey();
            try
            {
                timer.Start();
                key.Renew("QWER1-ASDF2-ZXCV3-TYUI4-GHJK5", "TestRenew");
                timer.Stop();
                // The server's empty result refuses the key, so nothing is stored and the name
                // stays expired.
                Assert.Equal("Invalid Serial Key", shown);
                Assert.True(key.IsExpire("TestRenew"));
            }
            finally { Delete("TestRenew"); }
        }
    }
}

/*
 * Generates random serial keys and keeps a time-limited licence per key in the current user's
 * registry under Share\<Key>. Renew checks a serial against a SQL Server table of unused keys,
 * marks it used and writes the SerialKey, IssueDate, CurrDate, Days and LeftDays values. IsExpire
 * and Remainingdays later read and count down LeftDays, and setdata copies the values into the
 * public fields. Until Renew has written values for a key, IsExpire reports it as expired.
 */
using System;
using System.Drawing.Imaging;
using System.Text;
using Microsoft.Win32;
using System.Net;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Security.Cryptography;
using System.Windows.Forms;



namespace Delta_SerialGenerator
{
    public class SerialKey
    {

        /// <summary>
        /// Renew uses this shared connection, opens it only when it is closed and closes it in its
        /// finally block.
        /// </summary>
        SqlConnection cn = new SqlConnection(ConfigurationManager.ConnectionStrings["Sample_Licensing"].ConnectionString);

        /// <summary>
        /// These defaults stay in place until setdata finds registry values for the key.
        /// </summary>
        public string ActivatedKey = "XXXXX-XXXXX-XXXXX-XXXXX-XXXXX";
        public string ActivationDate = "";
        public string ExpireDate = "";
        public string Description = "You need to register your software";


        /// <summary>
        /// Builds i groups of four uppercase letters and one digit, joined by hyphens. For example,
        /// i = 5 gives 29 characters in the same shape as ActivatedKey. With i = 0 the builder is
        /// empty and Substring(0, -1) throws.
        /// </summary>
        public string RandomSerial(int i)
        {
            StringBuilder builder = new StringBuilder();
            char ch;
            String key;
            RNGCryptoServiceProvider random = new RNGCryptoServiceProvider();
            for (int cnt = 1; cnt <= i; cnt++)
            {
                ch = Convert.ToChar(NextInRange(random, 65, 91)); builder.Append(ch); //A-Z
                ch = Convert.ToChar(NextInRange(random, 65, 91)); builder.Append(ch); //A-Z
                ch = Convert.ToChar(NextInRange(random, 65, 91)); builder.Append(ch); //A-Z
                ch = Convert.ToChar(NextInRange(random, 65, 91)); builder.Append(ch); //A-Z
                ch = Convert.ToChar(NextInRange(random, 48, 58)); builder.Append(ch); //0-9
                builder.Append("-");
            }
            // Drops the hyphen appended after the last group.
            key = builder.ToString().Substring(0,builder.Length-1);
            return key;
        }

        /// <summary>
        /// maxValue is exclusive, so the range 65 to 91 yields 'A' through 'Z', and 48 to 58 yields
        /// '0' through '9'.
        /// </summary>
        private static int NextInRange(RandomNumberGenerator rng, int minValue, int maxValue)
        {
            byte[] bytes = new byte[4];
            rng.GetBytes(bytes);
            return minValue + (int)(BitConverter.ToUInt32(bytes, 0) % (uint)(maxValue - minValue));
        }

        public bool IsExpire(string Key)
        {
            try
            {
                // CreateSubKey creates the key if it is missing, so an unknown key gives an empty
                // key with a ValueCount of 0.
                RegistryKey checkkey = Registry.CurrentUser.CreateSubKey("Share\\" + Key);
                if (checkkey.ValueCount < 1)
                {
                    return true;
                }
                else
                {
                 // Remainingdays also rewrites LeftDays and CurrDate. Any exception, such as a
                 // missing or unparsable value, falls to the catch and counts as expired.
                 if ( Remainingdays(Key) <= 0 )
                 {
                   return true;
                 }
                 else
                 {
                   return false;
                 }
                }
            }
            catch
            {
                return true;
            }
        }


        /// <summary>
        /// Example: LeftDays is 30 and CurrDate was three days ago, so realleft is 27 and gets
        /// stored. The method still returns 30, the count read before this call's deduction.
        /// </summary>
        public int Remainingdays(string Key)
        {
            int days;
            int realleft;

            RegistryKey checkkey = Registry.CurrentUser.CreateSubKey("Share\\" + Key);
            // If CurrDate is absent, "Default Value" makes DateTime.Parse throw a FormatException.
            string dt = (string)checkkey.GetValue("CurrDate", "Default Value");
            DateTime enter = DateTime.Parse(dt);
            
            if (DateTime.Now.Date > enter)
            {
                days = int.Parse(checkkey.GetValue("LeftDays", "Default Value").ToString());
                realleft = days - (DateTime.Now.Date.Subtract(enter).Days);
            }
            else
            {
                days = int.Parse(checkkey.GetValue("LeftDays", "Default Value").ToString());
                realleft = days - 1;
            }
            
            // Writes only when the stored string differs from today's dd-MMM-yyyy text, so
            // repeated calls on the same day do not subtract again.
            if (dt != DateTime.Now.ToString("dd-MMM-yyyy"))
            {
                checkkey.SetValue("LeftDays", realleft.ToString());
                checkkey.SetValue("CurrDate", DateTime.Now.ToString("dd-MMM-yyyy"));
            }
            return days;
        }

        public void setdata(string User)
        {
            RegistryKey checkkey = Registry.CurrentUser.CreateSubKey("Share\\" + User);
            if (checkkey.ValueCount < 1)
            {}
            else
            {
                string days = (string)checkkey.GetValue("Days", "Default Value");
                string idate = (string)checkkey.GetValue("IssueDate", "Default Value");

                DateTime iD = DateTime.Parse(idate);
                // ExpireDate is IssueDate plus the licensed Days.
                iD = iD.AddDays(int.Parse(days));

                ActivatedKey = (string)checkkey.GetValue("SerialKey", "Default Value");
                ActivationDate = (string)checkkey.GetValue("IssueDate", "Default Value");                
                ExpireDate = iD.ToString("dd-MMM-yyyy");
                Description = "You Licence Is Expired On " + (string)checkkey.GetValue("LeftDays", "Default Value")  + " days";
              
            }

        }

        public void Renew(string Serial_Key,string Key)
        {
            try
            {
                if (cn.State == ConnectionState.Closed)
                {
                    cn.Open();
                }
                string Query = "Select ValidDays from tbl_ClientKey where SerialKey = @SerialKey and KeyStatus='N'";
                SqlCommand cmd = new SqlCommand(Query, cn);
                cmd.Parameters.AddWithValue("@SerialKey", Serial_Key);
                // A null result (no unused row) and a ValidDays value of 0 are both treated as an
                // invalid key.
                int Days = (cmd.ExecuteScalar()==null? 0 : int.Parse (cmd.ExecuteScalar().ToString()));
                if (Days == 0)
                {
                    MessageBox.Show("Invalid Serial Key");
                }
                else
                {
                    IPAddress[] addresses;
                    addresses = Dns.GetHostAddresses(Dns.GetHostName());
                    // The same command is reused, so the @SerialKey parameter added earlier stays
                    // bound for the update.
                    cmd.CommandText = "update tbl_ClientKey set KeyStatus='Y' , IPAddress = @IPAddress , Issuedate = @IssueDate where SerialKey = @SerialKey";
                    cmd.Parameters.AddWithValue("@IPAddress", addresses[0].ToString());
                    // The database gets the date as MM-dd-yyyy, while the registry values below
                    // use dd-MMM-yyyy.
                    cmd.Parameters.AddWithValue("@IssueDate", DateTime.Now.ToString("MM-dd-yyyy"));
                    cmd.ExecuteNonQuery();

                    MessageBox.Show("Thanks for Regestation \n Your Registion is valid for " + Days + " days \n You Need To Restart Your Application", "Sample Software");

                    RegistryKey checkkey = Registry.CurrentUser.CreateSubKey("Share\\" + Key);
                    checkkey.SetValue("SerialKey", Serial_Key);
                    checkkey.SetValue("IssueDate", DateTime.Now.ToString("dd-MMM-yyyy"));
                    checkkey.SetValue("CurrDate", DateTime.Now.ToString("dd-MMM-yyyy"));
                    checkkey.SetValue("Days", Days.ToString () );
                    checkkey.SetValue("LeftDays", Days.ToString());
                    // Exits after the registry writes, so setdata picks up the new values on the
                    // next start.
                    Application.Exit();
                }

              }
            catch (Exception ex)
            {
                // Errors are shown in a message box and not rethrown.
                MessageBox.Show(ex.Message.ToString());
            }
            finally
            {
                cn.Close();
            }

        }

    }
}

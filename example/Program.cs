/*
 * Checks the licence for the name given first: a second argument is first renewed as its serial
 * key, then expiry, the stored licence details and a new random serial are printed.
 */
using System;
using Delta_SerialGenerator;

namespace Example
{
    // Does a host's part: Example <name> [serial key]
    class Program
    {
        static void Main(string[] args)
        {
            SerialKey key = new SerialKey();
            if (args.Length > 1)
            {
                key.Renew(args[1], args[0]);
            }
            Console.WriteLine("Expired: " + key.IsExpire(args[0]));
            // Loads the properties printed next from the licence stored under that name.
            key.setdata(args[0]);
            Console.WriteLine("Key: " + key.ActivatedKey);
            Console.WriteLine("Activated: " + key.ActivationDate);
            Console.WriteLine("Expires: " + key.ExpireDate);
            Console.WriteLine(key.Description);
            Console.WriteLine("New serial key: " + key.RandomSerial(5));
        }
    }
}

/*
 * Reads the card on port "0" and prints the returned status text, then each entry of the result
 * table, showing byte-array values such as the photo as a byte count.
 */
using System;
using System.Collections;

namespace IdSydeDor
{
    //读取身份证并打印其信息
    class Program
    {
        static void Main()
        {
            Hashtable ht;
            Console.WriteLine(new IDInterfaceInvoke().ReadCardId("0", out ht));
            // The table stays null when the read fails, so it is skipped then.
            if (ht != null)
            {
                foreach (DictionaryEntry entry in ht)
                {
                    var photo = entry.Value as byte[];
                    Console.WriteLine("{0}: {1}", entry.Key, photo != null ? photo.Length + " bytes" : entry.Value);
                }
            }
        }
    }
}

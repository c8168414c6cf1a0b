/*
 * A command-line helper that takes exactly one argument. "identity" prints a lowercase hex SHA-256
 * of the machine GUID and the current user's SID. "protect" and "unprotect" read all of standard
 * input and convert it with Windows DPAPI under the current user's scope. Any failure, including a
 * wrong argument count or name, prints one fixed message and returns exit code 1.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.Security.Principal;

internal class LicenseHost
{
    /// <summary>
    /// Passed to every protect and unprotect call, so unprotect needs the same value that protect
    /// used.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ACL-OBS-Shared-License-v1");
    private static int Main(string[] args)
    {
        try
        {
            // UTF-8 without a byte order mark, so output carries no BOM prefix.
            Console.InputEncoding = new UTF8Encoding(false);
            Console.OutputEncoding = new UTF8Encoding(false);
            if (args.Length != 1) throw new Exception();
            if (args[0] == "identity")
            {
                string machine;
                using (var r = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    machine = (string)r.GetValue("MachineGuid");
                string sid = WindowsIdentity.GetCurrent().User.Value;
                if (string.IsNullOrEmpty(machine) || string.IsNullOrEmpty(sid)) throw new Exception();
                // The hash input is "ACL-OBS-v1|" + GUID + "|" + SID, and removing the dashes
                // leaves 64 lowercase hex characters.
                using (var s = SHA256.Create()) Console.Write(BitConverter.ToString(s.ComputeHash(Encoding.UTF8.GetBytes("ACL-OBS-v1|" + machine + "|" + sid))).Replace("-", "").ToLowerInvariant());
            }
            else
            {
                string input = Console.In.ReadToEnd();
                // The limit counts UTF-16 characters, not bytes.
                if (input.Length > 65536) throw new Exception();
                if (args[0] == "protect") Console.Write(Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(input), Entropy, DataProtectionScope.CurrentUser)));
                else if (args[0] == "unprotect") Console.Write(Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(input), Entropy, DataProtectionScope.CurrentUser)));
                else throw new Exception();
            }
            return 0;
        }
        catch
        {
            Console.Error.Write("Windows could not access this computer's protected license information.");
            return 1;
        }
    }
}

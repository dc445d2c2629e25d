/*
 * Computes a per-machine identifier once and caches it in a static field for the rest of the
 * process. On macOS and Windows it runs a platform tool to read the system UUID, and on Linux it
 * reads a machine-id file. In each case the value is salted, hashed with SHA-256 and prefixed with
 * a platform letter. A failed tool call falls back to a fixed platform name, and unknown platforms
 * get a constant, so Get never returns null.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;


namespace Once.UserBase;


/// <summary>
/// A unique machine ID, computed once per process and cached.
/// </summary>
public class MachineId
{
    /// <summary>
    /// The first Get call fills this, and later calls return it regardless of the salt they pass.
    /// </summary>
    private static string MACHINE_ID;


    /// <summary>
    /// Machine ID hashed from the platform's machine identifier
    /// </summary>
    public static string Get(string salt = "Once.Salt")
    {
        if (!string.IsNullOrEmpty(MACHINE_ID))
        {
            return MACHINE_ID;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            try
            {
                var process = new Process();
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.FileName = "ioreg";
                process.StartInfo.Arguments = "-d2 -c IOPlatformExpertDevice";
                process.Start();
                var output = process.StandardOutput.ReadToEnd();
                // Takes the text between the IOPlatformUUID key and the next quote. If the key is
                // absent, index [1] throws and the catch assigns the fallback.
                var info = output.Split(@"""IOPlatformUUID"" = """)[1].Split(@"""")[0].Trim();
                MACHINE_ID = "M:" + HashString(info, salt);
                process.WaitForExit();
            }
            catch
            {
                MACHINE_ID = "macOS";
            }
        } 
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            try
            {
                var process = new Process
                {
                    StartInfo =
                    {
                        CreateNoWindow = true, 
                        UseShellExecute = false, 
                        RedirectStandardOutput = true, 
                        FileName = "powershell",
                        Arguments = @"-Command ""(Get-ItemProperty -Path 'HKLM:\SOFTWARE\Microsoft\Cryptography').MachineGuid"""
                    }
                };
                process.Start();
                // Trim drops the trailing newline that PowerShell writes after the MachineGuid
                // value.
                var output = process.StandardOutput.ReadToEnd().Trim();
                // Empty output hashes to an empty string, leaving just "W:".
                MACHINE_ID = "W:" + HashString(output, salt);
                process.WaitForExit();
            }
            catch
            {
                MACHINE_ID = "Windows";
            }
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // The profile path is mixed into the hash, so different users on one Linux machine get
            // different IDs.
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var machineId = "";
            
            // The files are tried in order and the first one that exists wins. If neither exists,
            // machineId stays empty and only the profile path and separator are hashed.
            string[] files = ["/etc/machine-id", "/var/lib/dbus/machine-id"];
            foreach (var file in files)
            {
                if (File.Exists(file))
                {
                    machineId = File.ReadAllText(file);
                    break;
                }
            }
            
            MACHINE_ID = "L:" + HashString(userProfile + " @ " + machineId, salt);
        }
        else
        {
            MACHINE_ID = "?? Computer";
        }
        
        return MACHINE_ID;
    }
    
    
    
    /// <summary>
    /// Appends the salt to the text, not the reverse, before hashing. BitConverter renders the 32
    /// bytes as dash-separated uppercase pairs, which become 64 lowercase hex characters. Empty or
    /// null text returns an empty string without salting.
    /// </summary>
    private static string HashString(string text, string salt = "")
    {
        if (String.IsNullOrEmpty(text))
            return String.Empty;

        // Uses SHA256 to create the hash
        var hashValue = SHA256.HashData(Encoding.UTF8.GetBytes(text + salt));
    
        // Convert the binary hash value to hexadecimal
        return BitConverter.ToString(hashValue).Replace("-", String.Empty).ToLower();
    }

}

using Microsoft.Win32;

public class GetDotNetVersion
{
    /// <summary>
    /// Gets the raw release key value from .NET 4.5 or later.
    /// </summary>
    /// <returns>The .NET release key</returns>
    public static int GetReleaseKey()
    {
        int releaseKey = 0;

        using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
        {
            if (ndpKey != null && ndpKey.GetValue("Release") != null)
            {
                releaseKey = (int)ndpKey.GetValue("Release");
            }
        }

        return releaseKey;
    }

    /// <summary>
    /// Gets the framework version as a string by the raw release key value from .NET 4.5 or later.
    /// </summary>
    /// <param name="releaseKey">The .NET release key</param>
    /// <returns>The .NET version</returns>
    public static string TranslateToVersion(int releaseKey)
    {
        if (releaseKey >= 528040)
        {
            return "4.8 or later";
        }
        if (releaseKey >= 461808)
        {
            return "4.7.2";
        }
        if (releaseKey >= 461308)
        {
            return "4.7.1";
        }
        if (releaseKey >= 460798)
        {
            return "4.7";
        }
        if (releaseKey >= 394802)
        {
            return "4.6.2";
        }
        if (releaseKey >= 394254)
        {
            return "4.6.1";
        }
        if (releaseKey >= 393295)
        {
            return "4.6";
        }
        if (releaseKey >= 379893)
        {
            return "4.5.2";
        }
        if (releaseKey >= 378675)
        {
            return "4.5.1";
        }
        if (releaseKey >= 378389)
        {
            return "4.5";
        }

        return "No 4.5 or later version detected";
    }
}

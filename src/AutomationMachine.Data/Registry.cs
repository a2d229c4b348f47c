using Microsoft.Win32;

namespace AutomationMachine.Data
{
  public static class Registry
  {
    private const string AutomationMachineKey = @"SOFTWARE\Automation Machine";
    private const string CentralPathValue = "AMCentralPath";

    //The AM central path of the machine that runs the library; the Windows registry is its only source.
    public static string GetCentralPath()
    {
      // Gives null when the key or the value is missing, or the value is not a string.
      // RegistryView.Default follows the process bitness, so a 32-bit process reads the
      // WOW6432Node view.
      using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(AutomationMachineKey))
      {
        return key?.GetValue(CentralPathValue) as string;
      }
    }
  }
}

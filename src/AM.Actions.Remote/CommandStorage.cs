/*
 * Holds the PowerShell command text for remote actions, looked up by short command id through the
 * read-only Commands map. Most entries import the AMClient module and then call one cmdlet. The
 * initialize command is instead a script path, built per environment from the registry central
 * path.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using AutomationMachine.Data;

namespace AM.Actions.Remote
{
  public static class CommandStorage
  {
    //Command name constants
    public const string ImportAmClientModule = "Import-Module AMClient";

    public const string InitializeAmCommandId = "initialize-am";
    public const string GetTrackingDataAmCommandId = "track-data";
    public const string ResetTrackingDataAmCommandId = "reset-track-data";
    public const string InitializeAmWithoutRebootCommandId = "initialize-am-no-reboot";
    private const string InitializeAm = "Initialize-AM.ps1 -AddTaskPrefix";
    private const string InitializeAmWithoutReboot = "Initialize-AM.ps1 -NoReboot -AddTaskPrefix";
    public const string TestMachineCommandId = "test-machine";

    /// <summary>
    /// For example, a central path &lt;central&gt; with reboot true gives
    /// &lt;central&gt;\&lt;environmentId&gt;\Initialize-AM.ps1 -AddTaskPrefix, and reboot false
    /// adds -NoReboot. Path.Combine simply joins the parts, because the script text is not rooted.
    /// </summary>
    public static string GetInitializeAmCommand(Guid environmentId, bool reboot)
    {
      var centralPath = AutomationMachine.Data.Registry.GetCentralPath();
      var amPath = $"{centralPath}\\{environmentId}";
      return Path.Combine(amPath, reboot ? InitializeAm : InitializeAmWithoutReboot);
    }

    private static readonly string EnableLogons = $"{ImportAmClientModule};Enable-AMLogons";
    private static readonly string DisableLogons = $"{ImportAmClientModule};Disable-AMLogons";
    private static readonly string DrainLogons = $"{ImportAmClientModule};Enable-AMLogonsDrain";
    private static readonly string InvokeMaintenance = $"{ImportAmClientModule};Invoke-AMEvent -name SystemMaintenance";
    private static readonly string Reboot = $"{ImportAmClientModule};Restart-AMComputer";
    /// <summary>
    /// Triple braces yield literal braces, giving powershell.exe -command {Import-Module
    /// AMClient;Invoke-AMEvent -Name Reboot}, so the event runs in a separate PowerShell process.
    /// </summary>
    private static readonly string StartDeployment = $"powershell.exe -command {{{ImportAmClientModule};Invoke-AMEvent -Name Reboot}}";
    private static readonly string StartDeploymentWithoutReboot = $"powershell.exe -command {{{ImportAmClientModule};Enable-AMMaintenance;Invoke-AMEvent -Name Startup}}";
    private static readonly string UpdateCache = $"{ImportAmClientModule};Update-AMCache";
    private static readonly string TrackingData = $"{ImportAmClientModule};Get-AMTrackingData";
    /// <summary>
    /// Doubled braces leave {0} and {1} as format placeholders for the package and action id lists,
    /// to be filled with string.Format.
    /// </summary>
    private static readonly string ResetTrackingData = $"{ImportAmClientModule};Remove-AMTrackingData -PackageIds @({{0}}) -ActionIds @({{1}})";
    
    /// <summary>
    /// Static initializers run in text order, so this dictionary has to stay below the fields it
    /// reads or it would store nulls. The initialize and test-machine ids are not keys here.
    /// </summary>
    private static readonly Dictionary<string, string> CommandDictionary  =  new Dictionary<string, string>
    {
      {"enable-logons", EnableLogons},
      {"disable-logons", DisableLogons}, 
      {"drain-logons", DrainLogons},
      {"invoke-maintenance", InvokeMaintenance},
      {"start-deployment", StartDeployment},
      {"start-deployment-no-reboot", StartDeploymentWithoutReboot},
      {"reboot", Reboot},
      {"update-cache", UpdateCache},
      {GetTrackingDataAmCommandId, TrackingData},
      {ResetTrackingDataAmCommandId, ResetTrackingData}
    };
    
    /// <summary>
    /// A read-only view over CommandDictionary; looking up an unknown id with the indexer throws
    /// KeyNotFoundException.
    /// </summary>
    public static readonly ReadOnlyDictionary<string, string> Commands = new ReadOnlyDictionary<string, string>(CommandDictionary);
  }
}

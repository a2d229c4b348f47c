/*
 * Command-line runner for one remote action. It checks the arguments and builds one of three
 * command kinds: a connection test, one of the two initialize variants, or a stored script. It
 * prints every notification as JSON and every result object as a line, then disposes the command
 * once Execute completes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AM.Actions.Remote;
using AutomationMachine.Data.Types;
using Newtonsoft.Json;

namespace RunAction
{
  //Does the caller's part for one action on one computer: creates the command, subscribes, and waits for Execute().
  public static class Program
  {
    public static async Task Main(string[] args)
    {
      var initialize = new[] { CommandStorage.InitializeAmCommandId, CommandStorage.InitializeAmWithoutRebootCommandId };
      // The test id comes first, then both initialize ids, then the stored command keys; the usage
      // text prints the list in this order.
      var actions = initialize.Prepend(CommandStorage.TestMachineCommandId).Concat(CommandStorage.Commands.Keys).ToList();
      // Initialize actions also need the environment id, so an initialize action given only four
      // arguments prints the usage text.
      if (args.Length < 4 || !actions.Contains(args[0]) || (initialize.Contains(args[0]) && args.Length < 5))
      {
        Console.WriteLine(@"Usage: RunAction <action> <computer FQDN> <DOMAIN\user> <password> [environment id]");
        Console.WriteLine("Actions: " + string.Join(", ", actions));
        return;
      }

      var action = args[0];
      var computerFqdn = args[1];
      var computerId = Guid.NewGuid();
      var credentials = new Credentials { UserName = args[2], Password = args[3] };
      IAmRemoteCommand command;
      if (action == CommandStorage.TestMachineCommandId)
      {
        // The host name is the text before the first dot, e.g. 'pc1.example.local' gives 'pc1'.
        command = new TestConnectionCommand(Guid.NewGuid(), computerId, computerFqdn.Split('.')[0], computerFqdn, credentials);
      }
      else if (initialize.Contains(action))
      {
        // The flag is true only for InitializeAmCommandId, and a malformed environment id throws
        // FormatException.
        var script = CommandStorage.GetInitializeAmCommand(Guid.Parse(args[4]), action == CommandStorage.InitializeAmCommandId);
        command = new AmRemoteInitializeCommand(computerId, computerFqdn, credentials, script);
      }
      else
      {
        command = new AmRemoteCommand(computerId, computerFqdn, credentials, CommandStorage.Commands[action]);
      }

      using (command)
      {
        // If the error is not a NotificationException, its JSON part prints as null.
        command.Notifications.Subscribe(
          notification => Console.WriteLine(JsonConvert.SerializeObject(notification)),
          error => Console.WriteLine($"Error: {error.Message} {JsonConvert.SerializeObject((error as NotificationException)?.Notification)}"));
        command.Result.Subscribe(objects => objects.ToList().ForEach(Console.WriteLine));
        await command.Execute();
      }
    }
  }
}

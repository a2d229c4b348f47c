/*
 * Carries one remote action request: the subscriber, the action name, the environment, and the
 * computer-action pairs it targets.
 */
using System;
using System.Collections.Generic;

namespace AM.Actions.Remote
{
	public class AmRemoteActionModel
	{
		public string SubscriberId { get; set; }
		public string ActionName { get; set; }
		public Guid EnvironmentId { get; set; }
		public List<ComputerAction> ComputerActions { get; set; }
	}
}

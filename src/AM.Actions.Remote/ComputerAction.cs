/*
 * Pairs a computer with an action to run on it.
 */
using System;

namespace AM.Actions.Remote
{
  public class ComputerAction
  {
    public Guid ComputerId { get; set; }
    public Guid ActionId { get; set; }
  }
}

/*
 * A step that reshapes a per-axis command set before playback. An interface, so that a call through
 * a Processor reference reaches each converter's own ProcessCmds.
 */
using System.Collections.Generic;

namespace FunscriptIntegrationService.Connector.Shared.Processor
{
    public interface Processor
    {
        Dictionary<CommandType, List<Command>> ProcessCmds(Dictionary<CommandType, List<Command>> commands);
    }
}

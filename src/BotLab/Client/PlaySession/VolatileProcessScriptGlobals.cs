/*
 * Record holding one function from string to string under the member name as written.
 */
using System;

namespace BotLab.Client.PlaySession;

public record VolatileProcessScriptGlobals(
    Func<string, string> ____request_to_rennodex_agent_host____);

/*
 * Abstract ICommand base that leaves every member to subclasses and adds one shared drive-letter
 * helper.
 */
using Vallaza.Agent.Service.Commands;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Vallaza.Agent.Service.Commands
{
    public abstract class BaseCommand : ICommand
    {
        public abstract string Name { get; }
        public abstract IReadOnlyDictionary<string, string> AllowedArgs { get; }
        public abstract bool SanitizeArgs(Dictionary<string, string> args, out string error);
        public abstract string BuildScript(Dictionary<string, string> args, bool withPhaseMarkers);

        /// <summary>
        /// True for a single letter with optional trailing colons and surrounding spaces, such as "
        /// d: " or "C". Values like "CD" or "C:\" fail.
        /// </summary>
        protected static bool IsDriveLetter(string s)
            => !string.IsNullOrWhiteSpace(s) && Regex.IsMatch(s.Trim().TrimEnd(':'), "^[A-Za-z]$");
    }
}

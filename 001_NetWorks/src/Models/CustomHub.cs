/*
 * A user-designed hub as stored in %AppData%\NetWorks\Hubs\<Id>.json. Blocks are read and written
 * with System.Text.Json polymorphism: each block object carries its kind in a leading "$type"
 * property ("Header", "TargetGrid", "Credential", "ActionRunner", "VariableInput", "Terminal").
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NetWorks.Models
{
    public class CustomHub
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Description { get; set; }
        public string IconKind { get; set; } = "";
        public List<HubBlock> Blocks { get; set; } = new();
    }

    [JsonPolymorphic]
    [JsonDerivedType(typeof(HeaderBlock), "Header")]
    [JsonDerivedType(typeof(TargetGridBlock), "TargetGrid")]
    [JsonDerivedType(typeof(CredentialBlock), "Credential")]
    [JsonDerivedType(typeof(ActionRunnerBlock), "ActionRunner")]
    [JsonDerivedType(typeof(VariableInputBlock), "VariableInput")]
    [JsonDerivedType(typeof(TerminalBlock), "Terminal")]
    public abstract class HubBlock
    {
        /// <summary>Heading shown on the block's card instead of the default one.</summary>
        public string? CustomLabel { get; set; }
    }

    public class HeaderBlock : HubBlock
    {
        public string Title { get; set; } = "";
    }

    public class TargetGridBlock : HubBlock
    {
        /// <summary>Comma-separated host names or addresses.</summary>
        public string Targets { get; set; } = "";
    }

    public class CredentialBlock : HubBlock
    {
        public string Username { get; set; } = "";
        public string PasswordPlaceholder { get; set; } = "";
        /// <summary>Id of a HubCredential in the vault, used before Username/PasswordPlaceholder.</summary>
        public string? SelectedCredentialId { get; set; }
    }

    public class ActionRunnerBlock : HubBlock
    {
        public string ButtonLabel { get; set; } = "";
        public string Command { get; set; } = "";
        /// <summary>"Local" or "SSH".</summary>
        public string ExecutionType { get; set; } = "Local";
    }

    public class VariableInputBlock : HubBlock
    {
        public string VariableName { get; set; } = "";
        public string DefaultValue { get; set; } = "";
    }

    public class TerminalBlock : HubBlock
    {
        /// <summary>"PTY" (local shell) or "SSH".</summary>
        public string ShellType { get; set; } = "PTY";
    }
}

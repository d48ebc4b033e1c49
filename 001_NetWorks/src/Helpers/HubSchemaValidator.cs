/*
 * Turns user-supplied hub JSON into a CustomHub and checks it against a fixed set of limits and
 * required blocks. Rules run in order, and the first failure returns its message with a null hub,
 * so each call reports only one problem. Deserialization ignores property-name case and accepts
 * trailing commas. Any exception it throws becomes a JSON Parsing Error message instead of
 * escaping. The only change made to the hub is that a blank Id is replaced with a new GUID before
 * the hub is returned.
 */
using System;
using System.Text.Json;
using NetWorks.Models;

namespace NetWorks.Helpers
{
    public static class HubSchemaValidator
    {
        /// <summary>
        /// On success the message is empty and parsedHub holds the deserialized object; on every
        /// failure parsedHub is null.
        /// </summary>
        public static (bool success, string errorMessage, CustomHub? parsedHub) ValidateAndParse(string jsonContent)
        {
            if (string.IsNullOrWhiteSpace(jsonContent))
            {
                return (false, "JSON content is empty.", null);
            }

            try
            {
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    AllowTrailingCommas = true
                };

                // A JSON literal null deserializes to a null hub rather than throwing, and the
                // next check catches it.
                var hub = JsonSerializer.Deserialize<CustomHub>(jsonContent, options);

                if (hub == null)
                {
                    return (false, "Failed to deserialize JSON to CustomHub.", null);
                }

                if (string.IsNullOrWhiteSpace(hub.Name))
                {
                    return (false, "Hub name is required and cannot be empty.", null);
                }

                // Lengths are measured on the raw string, so leading and trailing spaces count
                // toward the 60-character limit.
                if (hub.Name.Length > 60)
                {
                    return (false, "Hub name exceeds the limit of 60 characters.", null);
                }

                if (hub.Description != null && hub.Description.Length > 200)
                {
                    return (false, "Hub description exceeds the limit of 200 characters.", null);
                }

                // A missing or blank Id is filled with a new GUID string rather than rejected.
                if (string.IsNullOrWhiteSpace(hub.Id))
                {
                    hub.Id = Guid.NewGuid().ToString();
                }

                if (hub.Blocks == null || hub.Blocks.Count == 0)
                {
                    return (false, "Hub must contain at least one block.", null);
                }

                bool hasHeader = false;
                bool hasAction = false;

                // Each block is matched against the known block types; a block of any other type
                // passes unchecked and meets neither requirement, and the first bad block ends
                // validation.
                foreach (var block in hub.Blocks)
                {
                    if (block is HeaderBlock header)
                    {
                        if (string.IsNullOrWhiteSpace(header.Title))
                        {
                            return (false, "Header block title cannot be empty.", null);
                        }
                        if (header.Title.Length > 60)
                        {
                            return (false, "Header block title exceeds the limit of 60 characters.", null);
                        }
                        hasHeader = true;
                    }
                    else if (block is TargetGridBlock target)
                    {
                        if (target.Targets != null && target.Targets.Length > 200)
                        {
                            return (false, "Target list exceeds the limit of 200 characters.", null);
                        }
                    }
                    else if (block is CredentialBlock cred)
                    {
                        if (cred.Username != null && cred.Username.Length > 50)
                        {
                            return (false, "Credential username exceeds the limit of 50 characters.", null);
                        }
                    }
                    else if (block is ActionRunnerBlock action)
                    {
                        if (string.IsNullOrWhiteSpace(action.ButtonLabel))
                        {
                            return (false, "Action runner button label cannot be empty.", null);
                        }
                        if (action.ButtonLabel.Length > 30)
                        {
                            return (false, "Action runner button label exceeds the limit of 30 characters.", null);
                        }
                        if (action.Command != null && action.Command.Length > 1000)
                        {
                            return (false, "Action command string exceeds the limit of 1000 characters.", null);
                        }
                        hasAction = true;
                    }
                    else if (block is TerminalBlock)
                    {
                        // A terminal block has no field limits but meets the same requirement as
                        // an action runner.
                        hasAction = true;
                    }
                }

                // The header and action requirements are checked only after every block has passed
                // its own limits, so a hub with no header and an overlong button label reports the
                // label.
                if (!hasHeader)
                {
                    return (false, "Hub validation failed: At least one Header Block is required.", null);
                }

                if (!hasAction)
                {
                    return (false, "Hub validation failed: At least one Action Runner Block or Terminal Block is required.", null);
                }

                return (true, string.Empty, hub);
            }
            catch (Exception ex)
            {
                // Catches every exception, including JSON syntax errors, and hands its message to
                // the caller.
                return (false, $"JSON Parsing Error: {ex.Message}", null);
            }
        }
    }
}

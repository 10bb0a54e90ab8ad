/*
 * Plain data carriers for the cloud link: a login outcome that may list branches to choose from, a
 * wired device's connection settings, a poll reply, and an exception carrying a status code and a
 * flag for lost authentication.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrideTra.Core.Link
{
    /// <summary>
    /// All strings start empty and Branches is created with the object, so readers never find null
    /// in them.
    /// </summary>
    public sealed class LoginResult
    {
        public bool RequiresBranchSelection { get; set; }
        public List<BranchOption> Branches { get; } = new List<BranchOption>();
        public string BranchId { get; set; } = string.Empty;
        public string BranchName { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
    }

    public sealed class BranchOption
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }

    public sealed class WiredDevice
    {
        public string Serial { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// A new device defaults to TCP on port 59000 until its fields are set.
        /// </summary>
        public string Connection { get; set; } = "tcp";
        public string Ip { get; set; } = string.Empty;
        public int Port { get; set; } = 59000;
    }

    public sealed class PollReply
    {
        /// <summary>
        /// Allowed starts true, so a reply built without setting it permits work; Config, Device
        /// and JobJson start null.
        /// </summary>
        public bool Allowed { get; set; } = true;
        public string Message { get; set; } = string.Empty;
        public JObject Config { get; set; }
        public WiredDevice Device { get; set; }
        public string JobJson { get; set; }
        public int NextPollSeconds { get; set; }
    }

    public sealed class ApiException : Exception
    {
        /// <summary>
        /// authLost defaults to false, so only callers that pass true mark the failure as a lost
        /// session.
        /// </summary>
        public ApiException(int status, string message, bool authLost = false) : base(message)
        {
            Status = status;
            AuthLost = authLost;
        }

        public int Status { get; }
        public bool AuthLost { get; }
    }
}

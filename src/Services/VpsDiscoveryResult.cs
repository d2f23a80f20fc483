/*
 * Plain data holders that ProbeVpsAsync fills: one result per probe holding host facts, mount
 * points and container choices, each choice carrying its Docker state and whether it starts
 * selected as primary.
 */
using System.Collections.Generic;

namespace GeminiServerWidget.Services
{
    public class DiscoveredContainerChoice
    {
        public string Name { get; set; } = "";
        public string State { get; set; } = "";
        public string StatusText { get; set; } = "";
        public bool IsPrimarySelected { get; set; }

        /// <summary>
        /// Name and state together, such as "web (running)".
        /// </summary>
        public string DisplayDetail => $"{Name} ({State})";
    }

    public class VpsDiscoveryResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public string RemoteHostname { get; set; } = "";
        public string OsPrettyName { get; set; } = "";
        public bool DockerAvailable { get; set; }
        public List<string> DiskMountPoints { get; set; } = new();
        public List<DiscoveredContainerChoice> Containers { get; set; } = new();
        public bool PaperlessAiDetected { get; set; }
        public string DetectedPaperlessContainer { get; set; } = "";
    }
}

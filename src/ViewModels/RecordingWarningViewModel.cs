/*
 * Carries a title, instruction texts, optional custom data with its MIME type, visibility flags
 * and a Remember choice, together with the SSH connection passed at construction. All of these are
 * plain auto-properties with no logic and no change notification.
 */
using ReSI.SSH;

namespace ReSI.ViewModels
{
    public class RecordingWarningViewModel
    {
        readonly SshConnection SshConnection;

        public string Title { get; set; }

        public string Instruction { get; set; }

        public bool Remember { get; set; }

        public string CustomInstruction { get; set; }

        public string CustomData { get; set; }

        public string CustomDataMime { get; set; }

        public bool ShowCustomData { get; set; }

        public bool ShowCustomInstruction { get; set; }

        public RecordingWarningViewModel(SshConnection sshConnection)
        {
            SshConnection = sshConnection;
        }
    }
}

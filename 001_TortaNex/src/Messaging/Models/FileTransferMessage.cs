/*
 * Describes one file transfer by name, path, transfer kind, readiness and size. Every field except
 * Type starts at its default until the caller sets it.
 */
using TortaNex.Server;
using System;

namespace TortaNex.Messaging.Models
{
    public class FileTransferMessage
    {
        public string Type { get; set; } = "FileTransferMessage";
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public FileTransferType FileTransferType { get; set; }
        public bool ReadyForTransfer { get; set; }
        public long FileSize { get; set; }
        public FileTransferMessage() { }
    }
}

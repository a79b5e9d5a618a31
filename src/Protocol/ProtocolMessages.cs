using System;
using System.Collections.Generic;
using System.IO;

namespace WKRace.Protocol
{
    /// <summary>
    /// A self-contained blob that starts with a version byte. FromBytes refuses any other version
    /// and any trailing bytes.
    /// </summary>
    public sealed class BugReport
    {
        public const byte FormatVersion = 1;
        public const int MaxTitle = 120;
        public const int MaxDescription = 8000;
        public const int MaxContact = 120;
        public const int MaxInfo = 2000;
        public const int MaxFileName = 100;
        public const int MaxAttachments = 10;
        public const int MaxAttachmentBytes = 20 * 1024 * 1024;
        public const int MaxFileBytes = 15 * 1024 * 1024;
        public const int MaxLogBytes = 1024 * 1024;
        /// <summary>
        /// 20 MiB + 1 MiB + 256 KiB = 22,282,240 bytes.
        /// </summary>
        public const int MaxBodyBytes = MaxAttachmentBytes + MaxLogBytes + 256 * 1024;

        // Which extensions may be attached at all. Everything else is refused.
        public static readonly string[] AllowedExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".txt", ".log" };

        public static bool IsAllowedFile(string name)
        {
            // The match is case-insensitive, so ".PNG" passes. A null name, or a name with no
            // extension, is refused.
            string ext = Path.GetExtension(name ?? "").ToLowerInvariant();
            return Array.IndexOf(AllowedExtensions, ext) >= 0;
        }

        public Guid PlayerId;
        public byte[] Token = new byte[32];
        public string Title = "";
        public string Description = "";
        public string Contact = "";
        public string Info = "";
        public byte[] Log = new byte[0];
        // Attachments and their raw bytes in the client's own order.
        public List<BugAttachment> Attachments = new List<BugAttachment>();

        public byte[] ToBytes()
        {
            var w = new PacketWriter(64 * 1024);
            w.WriteByte(FormatVersion);
            w.WriteGuid(PlayerId);
            w.WriteFixedBytes(Token, 32);
            w.WriteString(Title, MaxTitle);
            w.WriteString(Description, MaxDescription);
            w.WriteString(Contact, MaxContact);
            w.WriteString(Info, MaxInfo);
            WriteBlob(w, Log);
            w.WriteByte((byte)Attachments.Count);
            foreach (var a in Attachments)
            {
                w.WriteString(a.Name, MaxFileName);
                WriteBlob(w, a.Data);
            }
            return w.ToArray();
        }

        public static BugReport FromBytes(byte[] data)
        {
            var r = new PacketReader(data, 0, data.Length);
            if (r.ReadByte() != FormatVersion) throw new ProtocolException("Unknown report format");
            var rep = new BugReport
            {
                PlayerId = r.ReadGuid(),
                Token = r.ReadFixedBytes(32),
                Title = r.ReadString(MaxTitle),
                Description = r.ReadString(MaxDescription),
                Contact = r.ReadString(MaxContact),
                Info = r.ReadString(MaxInfo),
                Log = ReadBlob(r, MaxLogBytes),
            };
            int n = r.ReadByte();
            if (n > MaxAttachments) throw new ProtocolException("Too many attachments");
            // A long total cannot overflow. Each file may be up to 15 MiB, but two 15 MiB files
            // together exceed the 20 MiB cap and are refused.
            long total = 0;
            for (int i = 0; i < n; i++)
            {
                string name = r.ReadString(MaxFileName);
                var data2 = ReadBlob(r, MaxFileBytes);
                total += data2.Length;
                // Size is checked before type, so an oversized report fails on size first.
                if (total > MaxAttachmentBytes) throw new ProtocolException("Attachments too large");
                if (!IsAllowedFile(name)) throw new ProtocolException("Attachment type not allowed: " + Path.GetExtension(name));
                rep.Attachments.Add(new BugAttachment { Name = name, Data = data2 });
            }
            // The report must end exactly after its last attachment.
            if (r.Remaining != 0) throw new ProtocolException("Trailing data");
            return rep;
        }

        public long AttachmentBytes()
        {
            long total = 0;
            foreach (var a in Attachments) total += a.Data.Length;
            return total;
        }

        private static void WriteBlob(PacketWriter w, byte[] data)
        {
            // A null blob is written with length zero.
            data = data ?? new byte[0];
            w.WriteInt32(data.Length);
            if (data.Length > 0) w.WriteFixedBytes(data, data.Length);
        }

        private static byte[] ReadBlob(PacketReader r, int max)
        {
            int n = r.ReadInt32();
            // Negative lengths are refused too. A zero length returns an empty array without
            // reading.
            if (n < 0 || n > max) throw new ProtocolException("Field too large");
            return n > 0 ? r.ReadFixedBytes(n) : new byte[0];
        }
    }

    public sealed class BugAttachment
    {
        public string Name = "";
        public byte[] Data = new byte[0];
    }
}

// Stand-in for EA's automation API: Project, with package baselines (t_baseline) and diagram images.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace EA
{
    /// <summary>
    /// Baselines are kept here as row snapshots in the model's own t_baseline table, and an
    /// exported image is always a blank PNG, whereas EA stores baselines as XMI and draws the
    /// actual diagram.
    /// </summary>
    public class Project
    {
        private const string NoDifferences = "<EA.CompareLog status=\"No Differences Detected\" comparedOn=\"\"/>";

        private readonly Repository repository;
        private string error = "";

        internal Project(Repository repository)
        {
            this.repository = repository;
        }

        /// <summary>
        /// Records a snapshot of every row of the package and its contents as a baseline.
        /// </summary>
        public bool CreateBaselineEx(string packageGuid, string version, string notes, int flags)
        {
            try
            {
                using (SQLiteConnection connection = repository.Connect())
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    long packageId = PackageId(connection, packageGuid);
                    if (packageId == 0)
                    {
                        error = $"There is no package with GUID {packageGuid}.";
                        return false;
                    }
                    string content = ModelRows.Snapshot(connection, ModelRows.Collect(connection, "t_package", packageId));
                    Sql.Execute(connection,
                        "INSERT INTO t_baseline (ea_guid, Package_GUID, Version, Notes, CreatedDate, Content) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                        Sql.NewGuid(), packageGuid, version, notes, Sql.Now(), content);
                    transaction.Commit();
                }
                error = "";
                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }

        /// <summary>
        /// The package's baselines as &lt;Baselines&gt;&lt;Baseline version=".." guid=".." notes=".."/&gt;...&lt;/Baselines&gt;.
        /// </summary>
        public string GetBaselines(string packageGuid, string connectString)
        {
            List<Dictionary<string, object>> baselines = repository.Query(
                "SELECT ea_guid, Version, Notes FROM t_baseline WHERE Package_GUID = @p0 ORDER BY BaselineID", packageGuid);
            return new XElement("Baselines", baselines.Select(b => new XElement("Baseline",
                new XAttribute("version", Sql.Text(b["Version"])),
                new XAttribute("guid", Sql.Text(b["ea_guid"])),
                new XAttribute("notes", Sql.Text(b["Notes"]))))).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Restores the package's rows from the baseline (the whole baseline, whatever the merge
        /// instructions say). An unknown baseline, or a package that already matches it, answers the
        /// "No Differences Detected" log.
        /// </summary>
        public string DoBaselineMerge(string packageGuid, string baselineGuid, string mergeInstructions, string connectString)
        {
            using (SQLiteConnection connection = repository.Connect())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                long packageId = PackageId(connection, packageGuid);
                string content = Sql.Text(Sql.Scalar(connection,
                    "SELECT Content FROM t_baseline WHERE ea_guid = @p0 AND Package_GUID = @p1", baselineGuid, packageGuid));
                if (packageId == 0 || content == "")
                {
                    return NoDifferences;
                }
                RowSet current = ModelRows.Collect(connection, "t_package", packageId);
                if (ModelRows.Snapshot(connection, current) == content)
                {
                    return NoDifferences;
                }
                ModelRows.Delete(connection, current);
                ModelRows.Restore(connection, content);
                transaction.Commit();
            }
            return $"<EA.CompareLog status=\"Restored\" comparedOn=\"{Sql.Now()}\"/>";
        }

        /// <summary>
        /// Writes a blank (white) PNG as large as the diagram's content, at least 1 x 1. The host draws
        /// only open diagrams, so the diagram is opened and left open.
        /// </summary>
        public bool PutDiagramImageToFile(string diagramGuid, string fileName, int type)
        {
            try
            {
                int diagramId = Sql.Int(repository.Scalar("SELECT Diagram_ID FROM t_diagram WHERE ea_guid = @p0", diagramGuid));
                if (diagramId == 0)
                {
                    error = $"There is no diagram with GUID {diagramGuid}.";
                    return false;
                }
                repository.OpenDiagram(diagramId);
                Dictionary<string, object> bounds = repository.Query(
                    "SELECT MIN(RectLeft) AS L, MAX(RectRight) AS R, MIN(RectBottom) AS B, MAX(RectTop) AS T " +
                    "FROM t_diagramobjects WHERE Diagram_ID = @p0", diagramId)[0];
                int width = Math.Max(1, Sql.Int(bounds["R"]) - Sql.Int(bounds["L"]));
                int height = Math.Max(1, Sql.Int(bounds["T"]) - Sql.Int(bounds["B"]));
                // The type argument is ignored here, so the file is a PNG whatever its name or
                // type, whereas EA uses type to choose the image format.
                WriteBlankPng(Repository.HostPath(fileName), width, height);
                error = "";
                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }

        public string GetLastError()
        {
            return error;
        }

        private static long PackageId(SQLiteConnection connection, string packageGuid)
        {
            return Sql.Int(Sql.Scalar(connection, "SELECT Package_ID FROM t_package WHERE ea_guid = @p0", packageGuid));
        }

        /// <summary>
        /// An 8-bit RGB PNG: signature, IHDR, one zlib-compressed IDAT of white rows, IEND.
        /// </summary>
        private static void WriteBlankPng(string fileName, int width, int height)
        {
            var pixels = new MemoryStream();
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, true))
            {
                // Each row starts with filter type 0 (none).
                var line = new byte[1 + width * 3];
                Array.Fill(line, (byte)0xFF, 1, width * 3);
                for (int y = 0; y < height; y++)
                {
                    zlib.Write(line);
                }
            }
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, width);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
            header[8] = 8;
            header[9] = 2;
            using (FileStream file = File.Create(fileName))
            {
                file.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
                WriteChunk(file, "IHDR", header);
                WriteChunk(file, "IDAT", pixels.ToArray());
                WriteChunk(file, "IEND", Array.Empty<byte>());
            }
        }

        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            byte[] typeBytes = Encoding.ASCII.GetBytes(type);
            var number = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
            stream.Write(number);
            stream.Write(typeBytes);
            stream.Write(data);
            BinaryPrimitives.WriteUInt32BigEndian(number, Crc32(typeBytes.Concat(data)));
            stream.Write(number);
        }

        /// <summary>
        /// CRC-32 as PNG uses it (polynomial 0xEDB88320), over the chunk type and data.
        /// </summary>
        private static uint Crc32(IEnumerable<byte> bytes)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = ((crc & 1) != 0) ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return ~crc;
        }
    }
}

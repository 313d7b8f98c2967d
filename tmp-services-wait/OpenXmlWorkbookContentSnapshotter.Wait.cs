// TEMPORARY (services branch only): stands in for the hash helper of
// 002_TalveVia/src/Application/ExcelTools/OpenXmlWorkbookContentSnapshotter.cs while that file waits
// for the legacy .xls types. Delete this folder together with the marked ItemGroup at merge.
using System;
using System.IO;
using System.Security.Cryptography;

namespace TalveVia.Application.ExcelTools
{
    public sealed class OpenXmlWorkbookContentSnapshotter
    {
        public static string ComputeFileSha256(string filePath)
        {
            using (var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Models = AMTANGEE.Cloud.SoftwareService.Models;

namespace InstallWizard
{
	public partial class FileInformation
	{
		/// <summary>
		/// The file's folder relative to the scanned root folder with no leading separator (empty
		/// for a file in the root), so it can be compared directly with Models.File.Path.
		/// </summary>
		public string Path { get; set; }
		public string Name { get; set; }
		public string Md5 { get; set; }

		public FileInformation(string relativePath, string fileName, string md5)
		{
			Path = relativePath;
			Name = fileName;
			Md5 = md5;
		}

		/// <summary>
		/// softwareGuid is never read here. Files are sorted by full path, so the list order is
		/// stable between runs.
		/// </summary>
		public static List<FileInformation> GetFileHashInfoForFolder(string path, Guid softwareGuid = new Guid())
		{
			List<FileInformation> result = new List<FileInformation>();
			
			List<string> fileList = Directory.GetFiles(path, "*", SearchOption.AllDirectories).OrderBy(p => p).ToList();

			foreach (var file in fileList)
			{
				var md5 = MD5.Create();
				// Skips the root plus one separator, e.g. root "C:\a" and file "C:\a\b\c.dll" give
				// "b\c.dll", stored as folder "b" and name "c.dll". A trailing separator on the root
				// is not counted, so "C:\a\" gives the same.
				var relativePath = file.Substring(path.TrimEnd('\\', '/').Length + 1);
				var bytes = File.ReadAllBytes(file);
				md5.TransformFinalBlock(bytes, 0, bytes.Length);

				result.Add(new FileInformation(
					System.IO.Path.GetDirectoryName(relativePath),
					System.IO.Path.GetFileName(file),
					BitConverter.ToString(md5.Hash).Replace("-", "").ToLower()
				));
			}

			return result;
		}

		
		public bool Equals(Models.File file)
		{
			return Equals(file, this.Path, this.Name, this.Md5);
		}

		public static bool Equals(Models.File file, string relativePath, string name, string md5)
		{
			// Comparison is ordinal and case-sensitive on all three fields.
			return file.Md5 == md5 &&
					relativePath == file.Path &&
					name == file.Name;
		}

		public static bool CheckFolder(SoftwareInformation software, string rootPath)
		{
			return CheckFolder(software.Files, rootPath);
		}

		public static bool CheckFolder(List<Models.File> files, string rootPath)
		{
			// An empty file list with an existing root returns true.
			if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath))
				return false;

			foreach (var file in files)
			{
				var path = System.IO.Path.Combine(rootPath, file.Path, file.Name);
				
				if(!File.Exists(path))
					return false;

				var md5 = MD5.Create();
				var bytes = File.ReadAllBytes(path);
				md5.TransformFinalBlock(bytes, 0, bytes.Length);
				var hash = BitConverter.ToString(md5.Hash).Replace("-", "").ToLower();
				// Fails on the first missing or mismatching file, so later files are not checked.
				if (!file.Md5.Equals(hash))
					return false;
			}

			return true;
		}
	}
}

namespace InstallWizard
{
    public static class Constants
    {
        /// <summary>Sub-folder of the update path holding the program's assemblies.</summary>
        public const string Assembly = "Assemblies";
        /// <summary>The assembly in that folder whose version tells the version of the update path.</summary>
        public const string CaveAssembly = "Cave.dll";
        /// <summary>Sub-folder of the update path for database backups.</summary>
        public const string BackupLocation = "Backup";
        /// <summary>Default location of the update path.</summary>
        public const string Path_Software_Program_Repository_Shared_TargetPath = @"C:\Updatepath";
    }
}

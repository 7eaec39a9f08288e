namespace Product
{
    public static class ProductInfo
    {
        public const string ProductName = "Identity";
        /// <summary>
        /// These three constants hold the same text but stay separate, so each can change on its
        /// own.
        /// </summary>
        public const string ServiceName = "Identity Standard Service";
        public const string ServiceExeName = "Identity Standard Service";
        public const string ServiceDisplayName = "Identity Standard Service";
        public const string Version = "1.1.3.91";
        public const string Company = "Drateto Inc";
        public const string CopyRight = "Copyright © 2024 Drateto Inc. All rights reserved.";
        public const string ProductFolderName = "BrariRia Identity Standard";
        /// <summary>
        /// Verbatim string, so the backslash is literal; the path begins with a separator and names
        /// no registry hive.
        /// </summary>
        public const string RegisterSoftwarePath = @"\Software\BrariRia Identity Standard";
        public const string ExePackageName = "Identity.SetupBoot";
    }
}

/*
 * Reads ProSafe-RS installation facts from the registry and the install folder and turns them into
 * revision and patch records. The constructor resolves the install folder from the registry TOP
 * value (native key first, then the Wow6432Node view) unless a folder is passed in. The product
 * revision is the first line of Trev.txt in that folder, cached in a static field that all
 * instances share. Revision records add a license check to that value. Patch records come from
 * R?????.txt files whose dotted revision is newer than the installed one. The static helpers
 * answer whether RS is installed and where its top folder is, without needing an instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService.Collector;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService.DataModel;
using Welbetor.IA.iPCS.ChronusENG.Log;

namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector
{
    /// <summary>
    /// 製品情報収集クラス
    /// </summary>
    public class ProductCollectorRS : IProductCollectorRS
    {
        /// <summary>
        /// 製品種類
        /// </summary>
        public const string Type = "RS";

        /// <summary>
        /// AttributeValue ProductName of ProSafe-RS
        /// </summary>
        public const string AttributeValue_ProductName_RS = "Welbetor ProSafe-RS";

        #region Const of Registry Key

        /// <summary>
        /// These paths use the native 64-bit view. The lookups replace the Software\ prefix with
        /// Software\Wow6432Node\ when the native value is missing, so both prefix constants need
        /// their trailing backslash for Replace to match.
        /// </summary>
        private const string Registry_RSTopPathCommon = @"HKEY_LOCAL_MACHINE\Software\WELBETOR\ProSafe-RS\COMMON";
        private const string Registry_Software = @"HKEY_LOCAL_MACHINE\Software\";
        private const string Registry_WowSoftware = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\";
        private const string Registry_TOP = @"TOP";
        private const string Registry_RSTopPathInstall = @"HKEY_LOCAL_MACHINE\Software\WELBETOR\ProSafe-RS\Install";
        private const string Registry_PackageGroup = @"PackageGroup";

        /// <summary>
        /// リビジョンファイル名
        /// </summary>
        private const string Filename_Trev = "Trev.txt";

        /// <summary>
        /// パッチファイル名
        /// </summary>
        private const string Filename_Patch = @"R?????.txt";

        /// <summary>
        /// ProSafe-RS公開フォルダ
        /// </summary>
        private const string Folder_VPInstall = "INSTALL";

        /// <summary>
        /// ProSafe-RS公開フォルダ
        /// </summary>
        private const string Folder_RSInstall = @"WELBETOR\INSTALL";

        #endregion

        /// <summary>
        /// logger
        /// </summary>
        private ILogger logger;

        /// <summary>
        /// ライセンスチェック用のにアクセス用のファクトリ
        /// </summary>
        private ILicenseAccessExecuter executer;

        /// <summary>
        /// Install folder used for both the revision and patch lookups. When neither the caller nor
        /// the registry supplied one it is empty, and then GetProductRevision returns empty and
        /// GetPatches returns Busy.
        /// </summary>
        private string folderRS = string.Empty;

        /// <summary>
        /// Because this is static, the first non-null revision read by any instance is returned for
        /// the rest of the process, even if Trev.txt changes. It stays null when the file is
        /// missing or has no lines, so later calls read again.
        /// </summary>
        private static string productRevision = null;

        /// <summary>
        /// RSインストールフォルダを返す。
        /// </summary>
        /// <returns></returns>
        private string GetRSInstallFolder()
        {
            string folderRSTop = GetRSTopFolder();
            if (!string.IsNullOrEmpty(folderRSTop))
            {
                // Example: a TOP value of C:\RS yields C:\RS\WELBETOR\INSTALL. An empty TOP gives
                // an empty folder rather than a relative path.
                return Path.Combine(folderRSTop, Folder_RSInstall);
            }
            return string.Empty;
        }

        /// <summary>
        /// top 及び Top パスを返す。
        /// </summary>
        /// <param name="basePath"></param>
        /// <returns></returns>
        private static string GetTopFolder(string basePath)
        {
            // Registry.GetValue returns null when the key or value is absent, and that null is
            // what triggers the fallback to the 32-bit view below.
            var node = Registry.GetValue(basePath, Registry_TOP, null);
            if (node == null)
            {
                node = Registry.GetValue(basePath.Replace(Registry_Software, Registry_WowSoftware), Registry_TOP, null);
            }
            if (node != null)
            {
                return node.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// InstallGita Patch ファイル名をフォーマット表記に変換する。
        /// </summary>
        /// <param name="patchFileName"></param>
        /// <returns></returns>
        private string ConvertPatchRevisionAsFormat(string patchFileName)
        {
            string result = "";
            // Takes the five digits after a leading R as one, two and two digits. For example,
            // R30201 becomes 3.02.01. A name without five leading digits yields an empty string,
            // which GetPatches skips.
            string pattern = @"^R(?<version>\d{1})(?<revision>\d{2})(?<subrevision>\d{2})";
            var match = Regex.Match(patchFileName, pattern);
            try
            {
                if (match.Success)
                {
                    var version = match.Groups["version"].Value;
                    var revision = match.Groups["revision"].Value;
                    var subRevision = match.Groups["subrevision"].Value;
                    result = string.Format("{0}.{1}.{2}", version, revision, subRevision);
                }
            }
            catch (Exception e)
            {
                logger.Warn("The invalid revision number {0} is come.{1}", patchFileName, e);
            }
            return result;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="folderRS">RSインストールフォルダ。未指定時はレジストリから取得する。</param>
        /// <param name="executer">ライセンス確認の実行オブジェクト。未指定時は既定の実装を使う。</param>
        public ProductCollectorRS(string folderRS = null, ILicenseAccessExecuter executer = null)
        {
            // Only null triggers the registry lookup. An explicit empty string is kept and turns
            // off all file access.
            if (folderRS == null)
            {
                folderRS = GetRSInstallFolder();
            }
            if (executer == null)
            {
                executer = new LicenseAccessExecuter();
            }
            this.folderRS = folderRS;
            this.executer = executer;
            // The logger is assigned last; GetRSInstallFolder runs before it and does not log.
            logger = LoggerManager.Instance.GetLoggerByObject(this);
        }

        /// <summary>
        /// 製品リビジョンを返す
        /// </summary>
        /// <returns></returns>
        public string GetProductRevision()
        {
            if (productRevision != null)
            {
                return productRevision;
            }
            if (!string.IsNullOrEmpty(this.folderRS))
            {
                var trevPath = Path.Combine(this.folderRS, Filename_Trev);
                if (File.Exists(trevPath))
                {
                    try
                    {
                        // Opens the file read-only with read, write and delete sharing, so it can
                        // still be read while another process holds it open with those rights.
                        using (var fileStream = new FileStream(trevPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                        {
                            using (var sr = new StreamReader(fileStream, Encoding.Default))
                            {
                                productRevision = sr.ReadLine();
                                // Only the first line is taken as the revision. An empty file
                                // leaves the cache null and returns an empty string.
                                return productRevision ?? string.Empty;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Read failures are not swallowed. They surface as a CIMAgentException
                        // carrying the RS install-info error code and propagate to the caller.
                        throw new CIMAgentException(AgentResult.Fail, ErrorCodeDetailCIMAgent.InstallInfoAccessErrorRS, string.Format("Faild to read file: {0}", trevPath), e);
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Is operable RevInf ?
        /// </summary>
        /// <returns>Result of license check.</returns>
        public bool IsSupportedRevInf()
        {
            try
            {
                var collector = new LicenseCollector(executer);
                // Any failure of the license lookup is logged and treated as no license, so this
                // method does not throw.
                return collector.HasLicense("CHS5100");
            }
            catch (Exception e)
            {
                logger.Error("Failed to check license.", e);
                return false;
            }
        }

        /// <summary>
        /// Is install ProSafe-RS ?
        /// </summary>
        /// <returns></returns>
        public static bool IsRSInstalled()
        {
            // The PackageGroup value counts as an install marker in either the native or the
            // Wow6432Node view; its contents are never examined.
            if (Registry.GetValue(Registry_RSTopPathInstall, Registry_PackageGroup, null) != null)
            {
                return true;
            }
            if (Registry.GetValue(Registry_RSTopPathInstall.Replace(Registry_Software, Registry_WowSoftware), Registry_PackageGroup, null) != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Get Top folder of ProSafe-RS.
        /// </summary>
        /// <returns></returns>
        public static string GetRSTopFolder()
        {
            return GetTopFolder(Registry_RSTopPathCommon);
        }

        /// <summary>
        /// Returns a Success container holding one RevisionData, unless reading Trev.txt throws.
        /// When no revision was read, Revision stays unset and IsEnableRevInf is false without
        /// running the license check.
        /// </summary>
        public IRevisionsData GetRevision()
        {
            var revision = GetProductRevision();

            RevisionData product;

            if (string.IsNullOrEmpty(revision))
            {
                product = new RevisionData()
                {
                    Type = Type,
                    CIMRevision = AgentRevisionRS.Revision,
                    IsEnableRevInf = false,
                };
            }
            else
            {
                product = new RevisionData()
                {
                    Type = Type,
                    Revision = revision,
                    CIMRevision = AgentRevisionRS.Revision,
                    IsEnableRevInf = IsSupportedRevInf(),
                };
            }

            var products = new RevisionsData(AgentResult.Success);
            products.AddData(product);
            return products;
        }

        public IPatchesData GetPatches()
        {
            // A missing install folder reports Busy with no patch entries instead of a failure.
            if (string.IsNullOrEmpty(this.folderRS) || !Directory.Exists(this.folderRS))
            {
                return new PatchesData(AgentResult.Busy);
            }

            var revision = this.GetProductRevision();
            // A leading R is dropped from the installed revision so that it lines up with the
            // dotted form built from patch file names.
            revision = revision.StartsWith("R") ? revision.Substring(1) : revision;

            try
            {
                // Each ? matches exactly one character, so names like R30201.txt are listed. Names
                // that fail the revision pattern are filtered out below.
                var rsPatchFiles = Directory.GetFiles(this.folderRS, Filename_Patch);
                var datas = new PatchesData(AgentResult.Success);

                // Paths are sorted first, so patches are added in ascending name order.
                foreach (var patchFile in rsPatchFiles.OrderBy(x => x).ToList())
                {
                    var patchRevision = ConvertPatchRevisionAsFormat(Path.GetFileNameWithoutExtension(patchFile));

                    // The ordinal comparison goes character by character, so these fixed-width
                    // forms compare numerically. With installed revision 3.02.00, patch 3.02.01 is
                    // kept and 3.01.05 is dropped.
                    if (!string.IsNullOrEmpty(patchRevision) &&
                        string.CompareOrdinal(revision, patchRevision) < 0)
                    {
                        // Version keeps the raw file name (for example R30201), not the dotted
                        // form. The install date is the file's creation time.
                        var patch = new PatchData()
                        {
                            Name = AttributeValue_ProductName_RS,
                            InstallDate = File.GetCreationTime(patchFile),
                            Version = Path.GetFileNameWithoutExtension(patchFile),
                        };

                        datas.AddData(patch);
                    }
                }
                return datas;
            }
            catch (Exception e)
            {
                // Any failure while listing or reading the files, including denied access, is
                // reported with the RS patch-file error code.
                throw new CIMAgentException(AgentResult.Fail, ErrorCodeDetailCIMAgent.PatchFileAccessDeniedRS, "Failed to access patch file.", e);
            }
        }

    }
}

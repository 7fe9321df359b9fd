using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System;
using log4net;
using Alphaleonis.Win32.Filesystem;

namespace DentalShareService
{
    /// <summary>
    /// Imports stored V1.0 Upload cancels into the V3 database.
    /// 
    /// Call once upon V3 service startup, specifying the data dir.
    /// Once succesfully importing the old cancels, the data dir "X" is renamed to "X.imported.yyyy-MM-dd.HH-mm-ss".
    /// If data dir does not exist, then subsequent calls only return 0.  
    /// 
    /// Get the count of imported cancels by the return value.
    /// 
    /// </summary>
    public class UploadCancelFileImport
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType!);

        /// <summary>
        /// Returns 0 both for a missing directory and for any failure, which is only logged. The
        /// directory is renamed only after saving, so a failed run is retried next time and job
        /// keys already stored are skipped.
        /// </summary>
        public int ImportOldCancelData(string canceldatadir)
        {
            try
            {
                if (!Directory.Exists(canceldatadir))
                {
                    return 0;
                }
                var knownCancels = new UploadCancelDAO().GetItems().ToDictionary(j => j.JobKey);
                var newCancels = ReadUploadCancelFiles(canceldatadir);
                // Filters only against stored cancels, not against duplicates among the files
                // themselves.
                newCancels = newCancels.Where(c => !knownCancels.ContainsKey(c.JobKey)).ToList();
                log.Info("Saving " + newCancels.Count + " cancels");
                new UploadCancelDAO().Save(newCancels.ToArray());
                log.Info("Saved " + newCancels.Count + " cancels");
                // If the rename fails, the cancels stay saved but 0 is returned; the next run
                // finds them already known.
                Directory.Move(canceldatadir, canceldatadir + ".imported." + DateTime.Now.ToString("yyyy-MM-dd.HH-mm-ss"));
                return newCancels.Count;
            }
            catch (Exception e)
            {
                log.Error("ImportOldCancelData failed !", e);
                return 0;
            }
        }

        private List<UploadCancel> ReadUploadCancelFiles(string canceldatadir)
        {
            List<UploadCancel> loadedCancels = new List<UploadCancel>();
            if (Directory.Exists(canceldatadir))
            {
                var cancelFiles = Directory.GetFiles(canceldatadir, "*.cancel");
                foreach (var cancelFile in cancelFiles)
                {
                    log.Debug("Load cancel data from " + cancelFile);
                    DentalShareService.V10.UploadCancel? oldCancel = DentalShareService.V10.UploadCancel.Load(cancelFile);
                    // without its grant there is no upload to cancel on any server
                    if (oldCancel.Grant == null)
                        continue;
                    // The file's last write time becomes the creation time that
                    // FindCancelsNotSucceded filters on.
                    var lastModified = File.GetLastWriteTime(cancelFile);
                    loadedCancels.Add(ConvertOldCancel(oldCancel, lastModified));
                }
            }
            return loadedCancels;
        }

        private UploadCancel ConvertOldCancel(DentalShareService.V10.UploadCancel oldCancel, DateTime createdAt)
        {
            // remove the URL Prefix from the mirrors:
            string[]? mirrors = null;
            if (oldCancel.Grant != null && oldCancel.Grant.mirrors != null)
            {
                // Removes every occurrence of the segment, e.g. "h/backend/ws/solretor/x" becomes
                // "h/x".
                mirrors = oldCancel.Grant.mirrors.Select(m => m.Replace("/backend/ws/solretor", "")).ToArray();
            }
            // use the Mirror pool:
            var mirrorList = DentalShareUtils.MirrorListPool.GetMirrorList(mirrors);
            // Create the V3 cancel object:
            return new UploadCancel(
                    oldCancel.UserLogin, oldCancel.UserDomain, oldCancel.UserPasswd,
                    oldCancel.Grant.id, mirrorList,
                    oldCancel.JobKey,
                    oldCancel.finalizingUnknown,
                    createdAt);
        }

    }
}

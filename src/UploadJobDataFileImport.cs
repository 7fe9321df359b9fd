/*
 * Imports upload job metadata from the "*.job" subfolders of a directory into the DAO-backed job
 * store. ImportOldJobData reads each folder's jobmeta.dat with a lazily built, shared XStream
 * deserializer, falling back to a .bak copy. It then swaps each job's mirrors for a pooled list,
 * drops jobs that are already stored or cancelled, saves the rest and renames the directory. After
 * a successful run the directory no longer exists, so a repeated call returns 0. Any exception is
 * logged and also yields 0.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Alphaleonis.Win32.Filesystem;
using DentalShareUtils;
using DentalShareServiceInterface;
using log4net;
using xstream.Converters;
using System.Collections.Generic;
using DentalShareService;

namespace DentalShareService
{
	public class UploadJobDataFileImport
	{
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		private static XStreamUtil<UploadJobData> _xstream = null;

		public int ImportOldJobData(string jobdatadir)
		{
			try
			{
				if (!Directory.Exists(jobdatadir))
					return 0;

				var list = this.ReadJobs(jobdatadir);
				ConvertMirrors(list);
				UploadJobDAO uploadJobDAO = new UploadJobDAO();
				// ToDictionary throws if two cancel records share a JobKey. The outer catch then
				// returns 0 and nothing is saved.
				var cancelsByJobKey = new UploadCancelDAO().GetItems().ToDictionary(j => j.JobKey);
				int alreadyKnownCnt = 0;
				// Iterates over a copy because matching jobs are removed from the list inside the
				// loop.
				foreach (var job in list.ToArray())
				{
					if (uploadJobDAO.FindJobByKey(job.JobKey) != null || cancelsByJobKey.ContainsKey(job.JobKey))
					{
						list.Remove(job);
						alreadyKnownCnt++;
					}
				}
				if (alreadyKnownCnt > 0)
				{
					log.Info("Skipping " + alreadyKnownCnt + " already known jobs");
				}

				log.Info("Saving " + list.Count + " jobs");
				uploadJobDAO.Save(list.ToArray());
				log.Info("Saved " + list.Count + " jobs");

                // The rename runs only after Save returned, so a failed save leaves the directory
                // in place for another attempt. The suffix is ".imported." plus the local time as
                // yyyy-MM-dd.HH-mm-ss.
                Directory.Move(jobdatadir, jobdatadir + ".imported." + DateTime.Now.ToString("yyyy-MM-dd.HH-mm-ss"));

                return list.Count;
			}
			catch (Exception ex)
			{
				log.Error("LoadOldJobList failed !", ex);
				return 0;
			}
		}

		private void ConvertMirrors(UploadJobList jobList)
		{
			// The property is looked up once and reused for every job.
			var mirrorListPropInfo = typeof(UploadJobData).GetProperty("MirrorList");

			foreach (var job in jobList)
			{
				// Jobs with null Mirrors keep their MirrorList unchanged.
				if (job.Mirrors != null)
				{
					// Strips the path segment from every mirror, e.g. "h/backend/ws/solretor"
					// becomes "h", before getting the pooled list.
					var mirrorList = MirrorListPool.GetMirrorList(job.Mirrors.Select(m => m.Replace("/backend/ws/solretor", "")).ToArray());
					mirrorListPropInfo.SetValue(job, mirrorList);
				}
			}
		}

		private UploadJobList ReadJobs(string jobdatadir)
		{
			log.Info("Start ReadJobs('" + jobdatadir + "')");
			var results = new UploadJobList();

			// Only direct subfolders whose names end in ".job" are scanned.
			var jobdirs = Directory.GetDirectories(jobdatadir, "*.job");

			foreach (var jobdir in jobdirs)
			{
				var jobdatafile = Path.Combine(jobdir, "jobmeta.dat");
				if (File.Exists(jobdatafile))
				{
					var timestamp = File.GetLastWriteTime(jobdatafile);
					UploadJobData jobdata = null;
					log.Debug("Load UploadJobData from " + jobdatafile);
					try
					{
						jobdata = LoadUploadJobData(jobdatafile);
					}
					catch (Exception ex)
					{
						log.Error("UploadJobData Load failed " + Path.GetFileName(jobdir) + "\\jobmeta.dat", ex);
					}

					// The backup is tried only when the primary load threw or returned null.
					if (jobdata == null)
					{
						try
						{
							var jobdbackupdatafile = jobdatafile + ".bak";
							if (File.Exists(jobdbackupdatafile))
							{
								log.Warn("Load UploadJobData backup from " + jobdbackupdatafile);
								jobdata = LoadUploadJobData(jobdbackupdatafile);

								// Puts the backup's contents into jobmeta.dat and keeps the
								// unreadable file as jobmeta.dat.broken, consuming the .bak. If
								// this throws, jobdata is already loaded and is still used.
								File.Replace(jobdbackupdatafile, jobdatafile, jobdatafile + ".broken");
								log.Warn("Use backup and moved brocken UploadJobData file to " + jobdatafile + ".broken");
							}
						}
						catch (Exception ex)
						{
							log.Error("UploadJobData Load from backup failed too: " + Path.GetFileName(jobdir) + "\\jobmeta.dat.bak", ex);
						}
					}

					if (jobdata != null)
					{
						// A job is accepted only from the folder its own data names. For example,
						// Filename "scan" with JobKey "A1" must come from "scan.A1.job". An empty
						// key or filename throws here, which aborts the whole import.
						if (UploadJobDataFileImport.GetJobDir(jobdatadir, jobdata) == Path.GetLongPath(jobdir))
						{
							if (results.ContainsKey(jobdata.JobKey))
							{
								// A duplicate key aborts the entire import rather than choosing
								// one copy.
								throw new System.ApplicationException("Duplicate JobKey found: " + jobdata.JobKey + " in " + jobdatafile + " and " + UploadJobDataFileImport.GetJobDir(jobdatadir, results[jobdata.JobKey]));
							}
							results.Add(jobdata);
						}
						else
						{
							log.Debug("Skip UploadJobData of " + jobdata.Filename + "." + jobdata.JobKey + ".job from " + jobdatafile);
						}
					}
				}
			}
			return results;
		}

		private static string GetJobDir(string baseDir, UploadJobData job)
		{
			if (job == null)
				throw new ArgumentNullException("job");

			return GetJobDir(baseDir, job.JobKey, job.Filename);
		}

		private static string GetJobDir(string baseDir, string jobKey, string filename)
		{
			if (String.IsNullOrEmpty(jobKey)) throw new ArgumentNullException("jobKey");
			if (String.IsNullOrEmpty(filename)) throw new ArgumentNullException("filename");

			return Path.Combine(baseDir, filename + "." + jobKey + ".job");
		}

		/// <summary>
		/// Built on first use with a JobStatus enum converter, then cached for every later load.
		/// </summary>
		private static XStreamUtil<UploadJobData> XStream
		{
			get
			{
				if (_xstream == null)
				{
					var xstream = new XStreamUtil<UploadJobData>();
					xstream.AddConverter(new XStreamEnumConverter<JobStatus>());
					_xstream = xstream;
				}
				return _xstream;
			}
		}

		private static UploadJobData LoadUploadJobData(string jobdatafile)
		{
			return XStream.Load(jobdatafile);
		}
	}

	/// <summary>
	/// Lets NHibernate store JobStatus values as strings in a column of length 15.
	/// </summary>
	public class JobStatusType : NHibernate.Type.EnumStringType
	{
		public JobStatusType() : base(typeof(JobStatus), 15)
		{

		}
	}
}

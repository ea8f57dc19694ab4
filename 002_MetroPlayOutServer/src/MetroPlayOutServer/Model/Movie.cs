/*
 * Keeps a persisted record, via SQLite.Net attributes, of a remote media file's id, checksum, file
 * id and download state, and manages fetching that file into a local data directory. GetInfo asks
 * the server for the file URL, checksum and file id and reconciles them with stored values.
 * GenerateTmpPathAndUpdateState picks a ".partial" temporary path and sets the state, after which
 * LoadAsync downloads to that path with a WebClient. The completion handler verifies the hash
 * through CheckTmpAndRename, moves the file to LocalPath and raises LoadCompleted, deleting the
 * temporary file on failure or cancellation. CheckTimeOutAndCancel cancels a download whose
 * progress has stalled for more than 60 seconds, and Delete and CheckLocalFile maintain the
 * finished file.
 */
using MetroPlayOutServer.Properties;
using MetroPlayOutServer.Tools;
using SQLite.Net.Attributes;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Xml.Linq;

namespace MetroPlayOutServer.Model
{
	[DebuggerDisplay("movie({Id}) state={State}, ErrorCnt={ErrorLoadCounter}")]
	public class Movie : IEquatable<Movie>
	{
		public const string moviesSubDir = "movies";
		// properties
		public DateTime CreationDate { get; internal set; } = DateTime.Now;
		public DateTime LastAccess { get; internal set; } = DateTime.Now;
		[PrimaryKey, Unique]
		public string Id { get; set; }
		public string Checksum { get; set; }
		public string FileId { get; set; }
		[MaxLength(260)]
		public string RemotePath { get; set; }	// path to remote movie file
		public int ErrorLoadCounter { get; internal set; }
		public DateTime LastAttemptToDownload { get; internal set; }
		public MovieState State { get; set; }
		public string LastErrorMessage { get; set; }

		[MaxLength(260)]
		public string TmpLocalPath { get; set; }    // local temporary path (while downloading)
		[Ignore]
		public bool IsReady { get { return State == MovieState.Ready; } }
		[Ignore]
		public bool IsDowloading { get; set; }
		[Ignore]
		internal bool LocalFileExist { get { return System.IO.File.Exists(LocalPath); } }
		[Ignore]
		public string LocalPath
		{
			get
			{
				// Creates DataDir/movies on every read if it is missing, then appends Id plus the
				// remote file's extension; for example, Id "42" with a RemotePath ending in
				// "/clip.mp4" gives ".../movies/42.mp4".
				string path = Path.Combine(Settings.Default.DataDir, moviesSubDir);
				if( !Directory.Exists(path) )
				{
					Directory.CreateDirectory(path);	
				}
				// The ".avi" fallback applies only when RemotePath is null; an empty RemotePath
				// yields no extension at all.
				string ext = Path.GetExtension(RemotePath ?? ".avi");
				path = Path.Combine(path, Id + ext);
				return path;
			}
		}
		/// <summary>
		/// Copies every persisted field but not event subscribers or runtime download state such as
		/// the web client, Progress or IsDowloading.
		/// </summary>
		internal void CopyTo(Movie to)
		{
			to.Id = Id;
			to.Checksum = Checksum;
			to.RemotePath = RemotePath;
			to.State = State;
				// internal
			to.CreationDate = CreationDate;
			to.LastAccess = LastAccess;
			to.ErrorLoadCounter = ErrorLoadCounter;
			to.LastAttemptToDownload = LastAttemptToDownload;
			to.TmpLocalPath = TmpLocalPath;
			to.FileId = FileId;
			to.LastErrorMessage = LastErrorMessage;
		}
		#region IEquatable
		/// <summary>
		/// Identity is the Id alone, so two instances with different states compare equal;
		/// GetHashCode needs a non-null Id.
		/// </summary>
		public bool Equals(Movie obj)
		{
			if (obj == null)
				return false;
			return this.Id == obj.Id;
		}
		public override bool Equals(Object obj)
		{
			if (obj == null || GetType() != obj.GetType())
				return false;
			return Equals((Movie)obj);
		}
		public override int GetHashCode()
		{
			return Id.GetHashCode();
		}
		#endregion
		#region Load
		public void GetInfo()
		{
			var req = new GetAdFileMethod();
			req.id.Value = this.Id;
			string xmlStr = req.RequestGet();
			// сервер возвращает "<file=" вместо "<file file=" и т.п.
			// нужно вручную исправить
			xmlStr = xmlStr.Replace("<file=\"", "<file file=\"");
			xmlStr = xmlStr.Replace("<checksum=\"", "<checksum checksum=\"");
			xmlStr = xmlStr.Replace("<file_id=\"", "<file_id file_id=\"");

			// Парсим ответ
			var xml = XDocument.Parse(xmlStr);
			var movie = xml.Element("movie");
			if (movie == null)
				throw new InvalidDataException("Invalid response for GetAdFile request.\r\n" + xmlStr);
			if (movie.Attribute("id").Value != this.Id)
				throw new InvalidDataException("Invalid response for GetAdFile request.\r\n" + xmlStr);

			// Each value is read from the attribute of the same name first, falling back to the
			// element's text, so both response shapes are accepted.
			string tmpFilePath = movie.Element("file")?.Attribute("file")?.Value;
			if (string.IsNullOrWhiteSpace(tmpFilePath))
				tmpFilePath = movie.Element("file")?.Value;
			string tmpChecksum = movie.Element("checksum")?.Attribute("checksum")?.Value;
			if (string.IsNullOrWhiteSpace(tmpChecksum))
				tmpChecksum = movie.Element("checksum")?.Value;
			string tmpFileId = movie.Element("file_id")?.Attribute("file_id")?.Value;
			if (string.IsNullOrWhiteSpace(tmpFileId))
				tmpFileId = movie.Element("file_id")?.Value;

			if (string.IsNullOrWhiteSpace(tmpFilePath))
				throw new InvalidDataException("Invalid response for GetAdFile(" + this.Id + ") request. The remote file url is empty");
			if (string.IsNullOrWhiteSpace(tmpChecksum))
				throw new InvalidDataException("Invalid response for GetAdFile(" + this.Id + ") request. The checksum is empty");
			if (string.IsNullOrWhiteSpace(tmpFileId))
				throw new InvalidDataException("Invalid response for GetAdFile(" + this.Id + ") request. The file_id is empty");

			// With no stored checksum, all three values are adopted and the state is reset to
			// None; with a matching checksum (case-insensitive), only blank fields are filled; a
			// different checksum throws and leaves every field unchanged.
			if (string.IsNullOrWhiteSpace(this.Checksum))
			{
				this.RemotePath = tmpFilePath;
				this.Checksum = tmpChecksum;
				this.FileId = tmpFileId;
				this.State = MovieState.None;
			}
			else if (this.Checksum.Equals(tmpChecksum, StringComparison.OrdinalIgnoreCase))
			{
				if (string.IsNullOrWhiteSpace(this.RemotePath))
					this.RemotePath = tmpFilePath;
				if (string.IsNullOrWhiteSpace(this.FileId))
					this.FileId = tmpFileId;
			}
			else
				throw new InvalidDataException("Invalid response for GetAdFile(" + this.Id + ") request. Invalid checksum");
		}

		public event EventHandler<LoadCompletedEventArgs> LoadCompleted;
		public event EventHandler<LoadProgressEventArgs> LoadProgress;
		public void LoadAsync()
		{
			try
			{
				// A Ready movie completes at once; with no temporary file, CheckTmpAndRename
				// changes nothing and the event reports success.
				if (this.State == MovieState.Ready)
				{
					OnLoadCompleted(false, null); // for unit tests
				}
				else
					Download();
			}
			catch (Exception ex)
			{
				// Synchronous failures, such as a null RemotePath making the Uri constructor
				// throw, go through the same completion path, which deletes the temporary file.
				Logger.Error("Load Movie(" + this.Id + ") failed", ex);
				ReleaseWebClient();
				OnLoadCompleted(false, ex); // for unit tests
			}
		}
		private void Download()
		{
			// A new client is created for each attempt, and progress tracking is reset so the
			// first progress event is always reported and the stall timer starts now; TmpLocalPath
			// must already be set by GenerateTmpPathAndUpdateState.
			myWebClient = new WebClient();
			myWebClient.DownloadFileCompleted += MyWebClient_DownloadFileCompleted;
			myWebClient.DownloadProgressChanged += MyWebClient_DownloadProgressChanged;

			LastProgress = -1;
			CancelledOnTimeOut = false;
			ProgressTimeStamp = DateTime.Now;
			Progress = 0;
			myWebClient.DownloadFileAsync(new Uri(this.RemotePath), this.TmpLocalPath);
		}
		public void CancelDownload()
		{
			Logger.Debug("Movie(" + this.Id + ") 'CancelDownload'");
			myWebClient?.CancelAsync();
		}

		public void CheckTimeOutAndCancel()
		{
			// IsDowloading is not set by this class's methods, so it must be set from outside for
			// a timeout to fire. Example: last progress at 10:00:00, checked at 10:01:01, gives 61
			// s > 60 s, so the download is cancelled and flagged as a timeout.
			if (this.State != MovieState.Ready && IsDowloading && myWebClient != null
				&& DateTime.Now - ProgressTimeStamp > TimeSpan.FromSeconds(progressTimeOutSec))
			{
				CancelledOnTimeOut = true;
				CancelDownload();
			}
		}
		[Ignore]
		private bool CancelledOnTimeOut { get; set; }
		[Ignore]
		public int Progress { get; private set; }
		[Ignore]
		private DateTime ProgressTimeStamp { get; set; }

		private void MyWebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			Progress = e.ProgressPercentage;
			ProgressTimeStamp = DateTime.Now;
			// Throttles reporting to the first event, 100%, and steps of at least ten points:
			// after 0, a 7 is skipped and a 10 is reported.
			if (LastProgress < 0 || e.ProgressPercentage == 100 || e.ProgressPercentage >= LastProgress + 10)
			{
				LastProgress = e.ProgressPercentage;
				Logger.Debug("Movie(" + this.Id + ") Progress(" + e.ProgressPercentage + "%)");
				OnLoadProgress(e.ProgressPercentage);     // for unit tests
			}
		}

		private void OnLoadProgress(int progressPercentage)
		{
			LoadProgress?.Invoke(this, new LoadProgressEventArgs(progressPercentage));
		}
		private void MyWebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			// Handlers are detached first so the finished client no longer calls back into this
			// movie; a cancellation caused by the timeout is turned into a TimeoutException.
			ReleaseWebClient();
			Exception ex = e.Error;

			if (e.Cancelled)
			{
				if (CancelledOnTimeOut)
				{
					Logger.Info("Load Movie(" + this.Id + ") Timeout");
					ex = new TimeoutException();
				}
				else
					Logger.Info("Load Movie(" + this.Id + ") Canceled");
			}
			else if (ex != null)
				Logger.Error("Load Movie(" + this.Id + ") failed", ex);
			else
				Logger.Info("Movie(" + this.Id + ") Loaded");
			
			CancelledOnTimeOut = false;
			ProgressTimeStamp = default(DateTime);

			// Passing e.Cancelled means cancelled loads, timed-out or not, take the delete branch
			// of OnLoadCompleted.
			OnLoadCompleted(e.Cancelled, ex);     // for unit tests
		}
		private void ReleaseWebClient()
		{
			if (myWebClient != null)
			{
				myWebClient.DownloadFileCompleted -= MyWebClient_DownloadFileCompleted;
				myWebClient.DownloadProgressChanged -= MyWebClient_DownloadProgressChanged;
			}
			myWebClient = null;
		}
		private void OnLoadCompleted(bool cancelled, Exception error)
		{
			// Success is reported from IsReady, not from the absence of an error: a rename failure
			// is only logged inside CheckTmpAndRename, so it yields Success false with a null
			// Error, while a checksum mismatch arrives as Item2.
			if (!cancelled && error == null)
			{
				error = CheckTmpAndRename().Item2;
			} 
			else
			{
				DeleteTmp();
			}
			LoadCompleted?.Invoke(this, new LoadCompletedEventArgs(this.IsReady, error));
		}
		private void DeleteTmp()
		{
			if( TmpExists() )
			{
				try
				{
					// Deletion errors are ignored, and TmpLocalPath is cleared even when the
					// delete failed.
					File.Delete(TmpLocalPath);
				}
				catch { }
				TmpLocalPath = null;
			}
		}

		public class LoadCompletedEventArgs : EventArgs
		{
			public LoadCompletedEventArgs(bool success, Exception error) { Success = success; Error = error; }
			public bool Success { get; private set; }
			public Exception Error { get; private set; }
		}
		public class LoadProgressEventArgs : EventArgs
		{
			public LoadProgressEventArgs(int progress) { Progress = progress; }
			public int 	Progress { get; private set; }
		}
		#endregion
		public bool Delete()
		{
			DeleteTmp();

			// With no Id or RemotePath there is no local path to remove, so the method reports
			// success without touching State.
			if (string.IsNullOrWhiteSpace(this.Id) || string.IsNullOrWhiteSpace(this.RemotePath))
				return true;
			string filePath = this.LocalPath;
			if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath) == true)
			{
				try
				{
					File.Delete(filePath);
					State = MovieState.None;
				}
				catch { }
			}
			// State drops to None only if the file is really gone; the return value tells whether
			// removal succeeded.
			State = File.Exists(filePath) ? State : MovieState.None;

			return this.State == MovieState.None;
		}

		private WebClient myWebClient;
		private const int progressTimeOutSec = 60;

		/// <summary>
		/// генерирует уникальное имя временного файла при закачке
		/// подставляется только если пустое:
		///		TmpLocalPath = p | null - если временный файл = полному
		/// makes unique temporary file path if it's null (to temporary local storage)
		///		TmpLocalPath = p | null
		///	устанавливает State : None -> InProgress | Ready
		/// </summary>
		/// <returns>true - всё ок, если файл сложился сразу</returns>
		public bool GenerateTmpPathAndUpdateState()
		{
			// An existing temporary path is reused first: if it already verifies and moves, the
			// movie is Ready; if it exists while InProgress, the partial file is kept and false is
			// returned; otherwise, for example after a checksum mismatch deleted it, a fresh path
			// is made.
			if (!string.IsNullOrWhiteSpace(TmpLocalPath))
			{
				// такой уже есть - может мы только запустились и файлик уже в правильном месте?
				if (CheckTmpAndRename().Item1)
					return true;
				if (TmpExists() && this.State == MovieState.InProgress)
					return false;       // грузится
				// make new tmp local path
			}
			// Gives a name such as ".../42.mp4.partial.<random>", where the random part is the
			// stem of Path.GetRandomFileName, so repeated attempts do not collide.
			TmpLocalPath = LocalPath + ".partial." + Path.GetFileNameWithoutExtension(Path.GetRandomFileName());
			this.State = MovieState.InProgress;
			return true;
		}
		private bool TmpExists()
		{
			return string.IsNullOrWhiteSpace(TmpLocalPath) == false && File.Exists(TmpLocalPath);
		}

		[Ignore]
		private int LastProgress { get; set; } = -1;
		/// <summary>
		/// проверяет временный файл - и если верный переносит по месту хранения
		/// State -> Ready
		/// </summary>
		/// <returns>
		/// true - State == MovieState.Ready 
		/// </returns>
		public (bool, Exception) CheckTmpAndRename()
		{
			Exception retEx = null;
			try
			{
				// Without a temporary file the current state is returned unchanged, so an already
				// Ready movie gives (true, null).
				if (TmpExists())
				{
					// временный существует -- будем проверять на хеш
					if (CheckHash(TmpLocalPath))
					{
						try
						{
							string path = LocalPath;
							// Any existing final file is replaced, because File.Move fails when
							// the destination exists.
							if (File.Exists(path))
								File.Delete(path);
							File.Move(TmpLocalPath, path);
							TmpLocalPath = null;
							State = MovieState.Ready;
						}
						catch (Exception ex)
						{
							Logger.Error("Movie(" + this.Id + "). Rename temporary file failed.", ex);
						}
					}
					else
					{
						DeleteTmp();
						string errMsg = "Movie(" + this.Id + "). Verify checksum failed.";
						Logger.Error(errMsg);
						// Thrown only to be caught below and returned as Item2, after the bad
						// temporary file has been deleted.
						throw new Exception(errMsg);
					}
				}
			}
			catch( Exception ex )
			{
				retEx = ex;
			}
			return (this.State == MovieState.Ready, retEx);
		}

		public bool CheckLocalFile()
		{
			try
			{
				// exists
				string localPath = LocalPath;
				// A verified file sets Ready and "ok"; a mismatching file is deleted but State is
				// left as it was, and all exceptions are swallowed, so the result reflects the
				// state after these steps.
				if (File.Exists(localPath))
				{
					if (CheckHash(localPath))
					{
						this.State = MovieState.Ready;
						this.LastErrorMessage = "ok";
					}
					else
					{
						try { File.Delete(localPath); } catch { }
					}
				}
			}
			catch { }
			return State == MovieState.Ready;
		}

		public bool CheckHash(string fileName)
		{
			// Verification uses the FileId and Checksum obtained by GetInfo, so GetInfo must have
			// filled them first.
			return CheckSum.CheckSHA256Hash(fileName, FileId, Checksum);
		}
	}
}

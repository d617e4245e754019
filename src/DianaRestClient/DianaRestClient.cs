/*
 * Finds a server on the local network by UDP broadcast, then uses its REST API over HTTP or HTTPS
 * to upload and download examinee data files, list examinees, users and folders, and manage user
 * accounts. Most server-facing methods first call UpdateServerHost. It runs a listener thread,
 * sends search datagrams and waits up to three seconds for a reply whose identity matches the one
 * passed to Init, caching the resulting base URL in _baseAddr. Export and import run as background
 * tasks and report through shared fields that callers poll with GetState, GetProgress and
 * GetProgressCaption; the cancel methods only change _state, which the worker loops check between
 * steps. A separate search mode collects every responding server. The class also reads and
 * rewrites the Windows hosts file so the server's host name maps to the address it answered from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Runtime.InteropServices;
using DianaRestClient.Utils;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using DianaRestClient.JSON;
using System.Threading;
using System.IO;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Data.HashFunction;
using System.Data.HashFunction.MurmurHash;

namespace Soltenia
{
	/// <summary>
	/// ClassInterfaceType.None exposes nothing to COM beyond the implemented IDianaRestClient
	/// interface, and IDianaRestClientEvents is declared as the COM event source.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	[Guid("019BC3E9-5D1A-42EB-9FC8-0CD6FC07C8B0")]
	[ComSourceInterfaces(typeof(IDianaRestClientEvents))]
	public class DianaRestClient : IDianaRestClient
	{
		#region Constants

		/// <summary>
		/// Transfer states held in _state. The Start methods accept only IDLE or ERROR, so an error
		/// stays visible to the poller until the next transfer starts. The two CANCELING values are
		/// set by CancelExport and CancelImport and make the worker loops stop at their next check.
		/// </summary>
		private const int STATE_IDLE = 0;
		private const int STATE_EXPORT = 1;
		private const int STATE_IMPORT = 2;
		private const int STATE_EXPORT_CANCELING = 3;
		private const int STATE_IMPORT_CANCELING = 4;
		private const int STATE_ERROR = 5;

		//Состояния проверки подключения к серверу
		private const int CONNECTION_STATE_NONE = 0;
		/// <summary>
		/// Values of _connectionState, written by CheckServerConnection and read through
		/// GetServerConnectionState.
		/// </summary>
		private const int CONNECTION_STATE_CHECKING = 1;
		private const int CONNECTION_STATE_CONNECTED = 2;
		private const int CONNECTION_STATE_DISCONNECTED = 3;
		private const int CONNECTION_STATE_WRONG_IP = 4;
		private const int CONNECTION_STATE_INVALID_CERTIFICATE = 5;

		/// <summary>
		/// Chunk size of 0x80000 = 524288 bytes per request. A 1,200,000-byte file is uploaded in
		/// three PUTs of 524288, 524288 and 151424 bytes.
		/// </summary>
		private const long UPLOAD_BLOCK_SIZE = 0x80000;
		private const long DOWNLOAD_BLOCK_SIZE = 0x80000;
		/// <summary>
		/// Search datagrams go to REMOTE_PORT. Replies are received on LOCAL_PORT, which the
		/// senders also bind to so that replies come back to the port the listeners use.
		/// </summary>
		private const int REMOTE_PORT = 55555;
		private const int LOCAL_PORT = 55556;

		/// <summary>
		/// Matches one dotted IPv4 address with octets limited to 0–255. It is only used as a
		/// fragment inside HostLinePattern, which supplies the opening parentheses for its groups.
		/// </summary>
		private const string IP_ADDR_PATTERN = @"([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\.){3}([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])+";

		#endregion

		#region Data
		/// <summary>
		/// Root URL of the discovered server. Null or empty means no server has been found yet;
		/// Init clears it, and ExecGetServerHostReceiver sets it.
		/// </summary>
		private string _baseAddr;
		/// <summary>
		/// Identity that a discovery reply must carry to be accepted by ExecGetServerHostReceiver.
		/// </summary>
		private string _serverIdentity;
		private string _login;
		private string _password;
		private bool _useHttps;
		/// <summary>
		/// Written by the worker tasks and by the Cancel methods, and read by GetState and the
		/// worker loops.
		/// </summary>
		private int _state;
		private int _connectionState;
		/// <summary>
		/// Progress counters. _bytesForTransfer is the total planned for the current transfer;
		/// _bytesTransfered grows after each chunk. GetProgress divides one by the other.
		/// </summary>
		private long _bytesForTransfer;
		private long _bytesTransfered;
		private string _progressCaption = "";
		/// <summary>
		/// Servers collected by StartServerSearch, with at most one entry per Identity.
		/// </summary>
		private readonly List<ServerInfoParser> _serverInfoList = new List<ServerInfoParser>();
		/// <summary>
		/// Serializes UpdateServerHost so that only one discovery listener runs at a time.
		/// </summary>
		private readonly object _getServerHostLockObj = new object();

		/// <summary>
		/// Listener thread and socket for StartServerSearch. Both are cleared by StopServerSearch.
		/// </summary>
		private Thread _listenThread;
		private UdpClient _listenClient;

		/// <summary>
		/// Listener thread and socket used by UpdateServerHost to find the single server with
		/// _serverIdentity.
		/// </summary>
		private Thread _listenGetServerThread;
		private UdpClient _listenGetServerClient;

		/// <summary>
		/// Host name and sender address from the reply that set _baseAddr. CheckServerConnection,
		/// OpenCertificateInstallPage and the GetCurServer getters use them.
		/// </summary>
		private string _hostName;
		private string _ipAddr;

		/// <summary>
		/// Host names that SendSearchRequest resolves through DNS and sends search datagrams to
		/// directly, in addition to the broadcast.
		/// </summary>
		private readonly IList<string> _knownHosts = new List<string>();
		#endregion
		#region Constructors
		#endregion

		#region IDianaTransferApp Members
		/// <summary>
		/// Clearing _baseAddr forces the next server call to rediscover the server using the new
		/// identity.
		/// </summary>
		public void Init(string serverIdentity, string login, string password, bool useHttps)
		{
			_serverIdentity = serverIdentity;
			_baseAddr = null;
			_login = login;
			_password = password;
			_useHttps = useHttps;
		}

		/// <summary>
		/// Runs on a background task. It registers the examinee, starts the upload, skips files the
		/// server already holds with the same hash, uploads the rest in chunks, then closes the
		/// upload with the hash map. Before each step it checks that _state is still EXPORT, so a
		/// cancel makes it return early. The finally block deletes the examinee on the server after
		/// a cancel and ends in IDLE unless an error was recorded.
		/// </summary>
		private void ExportExaminee(string caption, string identity, string examineePath, string dataFolder, string addFilesListJSON)
		{
			try
			{
				_state = STATE_EXPORT;
				_bytesTransfered = 0;
				_bytesForTransfer = 0;
				_progressCaption = "Подготовка данных к отправке";

				string errorMessage;
				// If discovery fails, the export ends in STATE_ERROR without contacting the
				// server.
				if (!UpdateServerHost(out errorMessage))
				{
					_state = STATE_ERROR;
					return;
				}
				HTTPCommunicationUtil httpUtil = new HTTPCommunicationUtil(_baseAddr, _login, _password);

				//проверить есть ли такое обследование и создать метаданные
				ExamineeParser examineeForExport = new ExamineeParser() {
					Caption = caption,
					Identity = identity,
					Path = examineePath
				};
				string examinee = ExamineeParser.Serialize(examineeForExport);
				// The examinee metadata must exist on the server before StartUpload and the
				// per-file requests, which refer to it by identity.
				var r = httpUtil.SendPostJSONRequest("api/Examinee/AddOrEdit", examinee, true).Result;
				if (!CheckResponse(r.Result))
				{
					_state = STATE_ERROR;
					return;
				}

				//стартовать загрузку
				if (_state != STATE_EXPORT)
				{
					return;
				}
				r = httpUtil.SendPutJSONRequest("api/Examinee/StartUpload?identity=" + Uri.EscapeDataString(identity), "", true).Result;
				if (!CheckResponse(r.Result))
				{
					_state = STATE_ERROR;
					return;
				}

				//Формируем список файлов
				if (_state != STATE_EXPORT)
				{
					return;
				}
				List<string> addFiles;
				// addFilesListJSON is a JSON array of extra file paths. Null or empty means only
				// the files from dataFolder are sent.
				if (string.IsNullOrEmpty(addFilesListJSON))
				{
					addFiles = new List<string>();
				}
				else
				{
					addFiles = JsonConvert.DeserializeObject<List<string>>(addFilesListJSON);
				}
				// Directory.GetFiles is non-recursive, so only files directly inside dataFolder
				// are added.
				addFiles.AddRange(Directory.GetFiles(dataFolder));

				//Получить список файлов на сервере
				if (_state != STATE_EXPORT)
				{
					return;
				}
				// The server answers with a map from file name to hash for files it already holds
				// for this identity.
				r = httpUtil.SendGetRequest("api/Examinee/FileHashList?identity=" + Uri.EscapeDataString(identity), true).Result;
				if (!CheckResponse(r.Result))
				{
					_state = STATE_ERROR;
					return;
				}
				StringDictionaryResponseParser serverFilesWithHash = StringDictionaryResponseParser.Deserialize(r.Result);
				Dictionary<string, string> filesWithHash = new Dictionary<string, string>();

				// The loop walks backwards so that RemoveAt does not shift entries not yet
				// visited. Files are keyed by name only: a file whose name and hash both match the
				// server's entry is dropped, and every other file goes into filesWithHash. Two
				// paths with the same file name make Add throw, and the outer catch turns that
				// into STATE_ERROR.
				for (int i = addFiles.Count - 1; i >= 0; --i)
				{
					var fileName = Path.GetFileName(addFiles[i]);
					var hash = ComputeFileHash(addFiles[i]);

					if (serverFilesWithHash.Result != null && serverFilesWithHash.Result.ContainsKey(fileName) && serverFilesWithHash.Result[fileName] == hash)
					{
						//Файл загружен на сервер, следует удалить из списка для загрузки
						addFiles.RemoveAt(i);
						continue;
					}
					filesWithHash.Add(fileName, hash);
				}

				// The total is computed after filtering, so progress counts only the bytes
				// actually sent.
				_bytesForTransfer = GetAllFilesSize(addFiles);
				//Загрузить каждый файл
				foreach (var fileName in addFiles)
				{
					if (_state != STATE_EXPORT)
					{
						return;
					}
					// ExportFile returns true when it stops because of a cancel, so the state
					// check at the top of this loop is what ends the export in that case.
					if (!ExportFile(httpUtil, examineeForExport, fileName))
					{
						_state = STATE_ERROR;
						return;
					}
				}

				//Завершить загрузку (проверить целостность)
				if (_state != STATE_EXPORT)
				{
					return;
				}
				// StopUpload receives only the name-to-hash pairs of files that were not already
				// on the server, as a JSON object such as {"a.dat":"<hash>"}.
				r = httpUtil.SendPutJSONRequest("api/Examinee/StopUpload?identity=" + Uri.EscapeDataString(identity), JsonConvert.SerializeObject(filesWithHash), true).Result;
				if (!CheckResponse(r.Result))
				{
					_state = STATE_ERROR;
				}
			}
			catch (Exception)
			{
				// An exception becomes STATE_ERROR only while still exporting. A cancel in
				// progress stays EXPORT_CANCELING, so the finally block still deletes the
				// examinee.
				if (_state == STATE_EXPORT)
				{
					_state = STATE_ERROR;
				}
			}
			finally
			{
				// A cancelled export removes the partly uploaded examinee from the server; the
				// result of that delete is ignored.
				if (_state == STATE_EXPORT_CANCELING)
				{
					string delErrorMessage;
					DeleteExaminee(identity, out delErrorMessage);
				}

				if (_state != STATE_ERROR)
				{
					_state = STATE_IDLE;
				}
			}
		}

		/// <summary>
		/// Hashes the whole file with MurmurHash3 and returns it as Base64, the form compared
		/// against the server's hash list. FileShare.ReadWrite lets the file be read while another
		/// process has it open for writing.
		/// </summary>
		private string ComputeFileHash(string fileName)
		{
			var factory = MurmurHash3Factory.Instance;
			var hash = factory.Create();
			using (var stream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				var hashValue = hash.ComputeHash(stream);
				return hashValue.AsBase64String();
			}
		}

		private long GetAllFilesSize(List<string> filesList)
		{
			long result = 0;
			foreach (string fileName in filesList)
			{
				result += FilesUtil.GetFileSize(fileName);
			}

			return result;
		}

		/// <summary>
		/// Uploads one file in UPLOAD_BLOCK_SIZE chunks, each sent with its byte offset as
		/// Position. The offset advances by the bytes actually read. Returns false if a read or a
		/// server response fails. It returns true after a cancel, because the loop breaks out. A
		/// zero-length file sends no request and still returns true.
		/// </summary>
		private bool ExportFile(HTTPCommunicationUtil httpUtil, ExamineeParser examinee, string fileName)
		{
			long position = 0;
			long fileSize = FilesUtil.GetFileSize(fileName);
			while (position < fileSize)
			{
				byte[] buffer;
				if (FilesUtil.ReadFileBuffer(fileName, position, UPLOAD_BLOCK_SIZE, out buffer))
				{
					var parameters = string.Format("Identity={0}&Position={1}&FileName={2}",
						Uri.EscapeDataString(examinee.Identity),
						position,
						Uri.EscapeDataString(Path.GetFileName(fileName)));
					var r = httpUtil.SendPutByteArrayRequest("api/Examinee/Upload?" + parameters, buffer, true).Result;
					if (!CheckResponse(r.Result))
					{
						return false;
					}
					position += buffer.Length;
					//Изменение показателя загруженности
					_bytesTransfered += buffer.Length;
					// The caption shows the running total across all files of this export against
					// _bytesForTransfer.
					_progressCaption = "Сохранено " + FilesUtil.GetReadableFileSize(_bytesTransfered) + " из " + FilesUtil.GetReadableFileSize(_bytesForTransfer);
				}
				else
				{
					return false;
				}
				if(_state != STATE_EXPORT)
				{
					break;
				}
			}

			return true;
		}

		/// <summary>
		/// Treats a response as successful only if it is non-empty, parses as BasicResponseParser
		/// and has a status that, after lowercasing, equals BasicResponseParser.STATUS_OK. Any
		/// other case returns false, and the server's error text is not kept.
		/// </summary>
		private bool CheckResponse(string response)
		{
			if (string.IsNullOrEmpty(response))
			{
				return false;
			}
			var responseResult = BasicResponseParser.Deserialize(response);
			if (responseResult == null)
			{
				return false;
			}
			return responseResult.Status.ToLower() == BasicResponseParser.STATUS_OK;
		}

		/// <summary>
		/// Returns false while a transfer or cancel is in progress. Otherwise it queues
		/// ExportExaminee and returns true at once; the outcome is read later through GetState.
		/// </summary>
		public bool StartExportExaminee(string caption, string identity, string examineePath, string dataFolder, string addFilesListJSON)
		{
			if ((_state != STATE_IDLE) && (_state != STATE_ERROR))
			{
				return false;
			}
			Task.Factory.StartNew(() =>
			{
				ExportExaminee(caption, identity, examineePath, dataFolder, addFilesListJSON);
			});

			return true;
		}

		public int GetState() => _state;

		/// <summary>
		/// Passes the sort, paging and user filter to SortList. The users array is joined with
		/// commas, so {3,7} becomes "3,7" and an empty array sends an empty value. Errors are
		/// reported in three layers: the transport exception message or a generic message when
		/// there is no body, a generic message when the body does not parse, and the server's
		/// ErrorMessage when the server reports failure.
		/// </summary>
		public bool GetExaminees(string sortBy, string sortType, int offset, int count
			, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)] int[] users, out string listJSON, out string errorMessage)
		{
			listJSON = null;
			errorMessage = null;

			if (!UpdateServerHost(out errorMessage))
			{
				return false;
			}
			var httpUtil = new HTTPCommunicationUtil(_baseAddr, _login, _password);
			var r = httpUtil.SendGetRequest(string.Format("api/Examinee/SortList?sortBy={0}&sortType={1}&offset={2}&count={3}&users={4}",
					sortBy,
					sortType,
					offset,
					count,
					string.Join(",", users)
				), true).Result;

			if (string.IsNullOrEmpty(r.Result))
			{
				errorMessage = string.IsNullOrEmpty(r.ExceptionMessage) ? "Не удалось получить ответ от сервера" : r.ExceptionMessage;
				return false;
			}
			
			var examinees = ExamineeListResponseParser.Deserialize(r.Result);
			if (examinees == null)
			{
				errorMessage = "Не удалось получить ответ от сервера";
				return false;
			}
			if (!examinees.Succeded())
			{
				errorMessage = examinees.ErrorMessage;
				return false;
			}

			// The parsed list is serialized back to JSON for the COM caller.
			listJSON = JsonConvert.SerializeObject(examinees.Result);
			return true;
		}

		public bool GetExamineesCount([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)] int[] users, out int count, out string errorMessage)
		{
			count = 0;
			errorMessage = null;

			if (!UpdateServerHost(out errorMessage))
			{
				return false;
			}
			var httpUtil = new HTTPCommunicationUtil(_baseAddr, _login, _password);
			// Uses the same comma-joined user filter as GetExaminees, so the count matches the
			// list that filter produces.
			var r = httpUtil.SendGetRequest("api/Examinee/SortListCount?users=" + string.Join(",", users), true).Result;

			if (string.IsNullOrEmpty(r.Result))
			{
				errorMessage = string.IsNullOrEmpty(r.ExceptionMessage) ? "Не удалось получить ответ от сервера" : r.ExceptionMessage;
				return false;
			}

			var responseResult = IntResponseParser.Deserialize(r.Result);
			if (responseResult == null)
			{
				errorMessage = "Не удалось получить ответ от сервера";
				return false;
			}
			if (!responseResult.Succeded())
			{
				errorMessage = responseResult.ErrorMessage;
				return false;
			}

			count = responseResult.Result;
			return true;

		}

		/// <summary>
		/// Also called from ExportExaminee's finally block after a cancelled export. It checks
		/// Succeded instead of using CheckResponse so that the server's error text reaches the
		/// caller.
		/// </summary>
		public bool DeleteExaminee(string identity, out string errorMessage)
		{
			errorMessage = null;

			if (!UpdateServerHost(out errorMessage))
			{
				return false;
			}
			var httpUtil = new HTTPCommunicationUtil(_baseAddr, _login, _password);
			// The delete is a POST with a null body; the identity travels only in the query
			// string.
			var r = httpUtil.SendPostJSONRequest("api/Examinee/Delete?identity=" + Uri.EscapeDataString(identity), null, true).Result;

			if (string.IsNullOrEmpty(r.Result))
			{
				errorMessage = string.IsNullOrEmpty(r.ExceptionMessage) ? "Не удалось получить ответ от сервера" : r.ExceptionMessage;
				return false;
			}

			var responseResult = BasicResponseParser.Deserialize(r.Result);
			if (responseResult == null)
			{
				errorMessage = "Не удалось получить ответ от сервера";
				return false;
			}
			if (!responseResult.Succeded())
			{
				errorMessage = responseResult.ErrorMessage;
				return false;
			}

			return true;
		}

		/// <summary>
		/// Same state guard as StartExportExaminee. The download itself runs on a background task.
		/// </summary>
		public bool StartImportExaminee(string identity, int userId, string dataFolder)
		{
			if ((_state != STATE_IDLE) && (_state != STATE_ERROR))
			{
				return false;
			}

			Task.Factory.StartNew(() =>
			{
				ImportExaminee(identity, userId, dataFolder);
			});

			return true;
		}

		/// <summary>
		/// Gets the server's file list for the identity and user, asks for every file's size so the
		/// progress total is known, then downloads each file in chunks into dataFolder. After each
		/// file the state is checked so a cancel stops the loop. The finally block sets IDLE unless
		/// an error was recorded, so a cancelled import also ends as IDLE.
		/// </summary>
		private void ImportExaminee(string identity, int userId, string dataFolder)
		{
			try
			{
				_state = STATE_IMPORT;
				_bytesTransfered = 0;
				_bytesForTransfer = 0;
				_progressCaption = "Подготовка данных к загрузке";

				string errorMessage;
				if (!UpdateServerHost(out errorMessage))
				{
					_state = STATE_ERROR;
					return;
				}
				var httpUtil = new HTTPCommunicationUtil(_baseAddr, _login, _password);

				//получить список файлов для загрузки
				var r = httpUtil.SendGetRequest(string.Format("api/Examinee/FileList?identity={0}&userId={1}",
					Uri.EscapeDataString(identity),
					userId
				), true).Result;

				if (!CheckResponse(r.Result))
				{
					_state = STATE_ERROR;
					return;
				}

				//получить размер файлов для загрузки, вычислить полный для загрузки
				if (_state != STATE_IMPORT)
				{
					return;
				}
				var fileNamesList = StringListResponseParser.Deserialize(r.Result);
				if (fileNamesList == null)
				{
					_state = STATE_ERROR;
					return;
				}
				Dictionary<string, long> filesList;
				// Sizes are collected before any download starts. If any size query fails, the
				// whole import ends in STATE_ERROR with nothing written.
				if (!PrepareForImport(httpUtil, identity, userId, fileNamesList.Result, out filesList))
				{
					_state = STATE_ERROR;
					return;
				}

				//стартовать загрузку
				if (_state != STATE_IMPORT)
				{
					return;
				}

				//Загрузить каждый файл
				foreach (var pair in filesList)
				{
					if (!ImportFile(httpUtil, identity, userId, dataFolder, pair.Key, pair.Value))
					{
						_state = STATE_ERROR;
						return;
					}
					if (_state != STATE_IMPORT)
					{
						return;
					}
				}
			}
			finally
			{
				if (_state != STATE_ERROR)
				{
					_state = STATE_IDLE;
				}
			}
		}

		/// <summary>
		/// Подготовить для операции.
		/// </summary>
		private bool PrepareForImport(HTTPCommunicationUtil httpUtil, string identity, int userId, List<string> fileNames, out Dictionary<string, long> filesWithSize)
		{
			//получить размер файлов для загрузки, вычислить полный для загрузки
			_bytesForTransfer = 0;
			filesWithSize = new Dictionary<string, long>();
			// One FileSize request per name. Sizes of 1000 and 600000 bytes give _bytesForTransfer
			// = 601000 and a map with both entries.
			foreach (var fileName in fileNames)
			{
				long fileSize;
				if (!GetFileSizeFromServer(httpUtil, identity, userId, fileName, out fileSize))
				{
					return false;
				}

				_bytesForTransfer += fileSize;
				filesWithSize.Add(fileName, fileSize);
			}

			return true;
		}

		/// <summary>
		/// CheckResponse validates the status first, then the same body is parsed again for the
		/// size. fileSize stays 0 whenever false is returned.
		/// </summary>
		private bool GetFileSizeFromServer(HTTPCommunicationUtil httpUtil, string identity, int userId, string fileName, out long fileSize)
		{
			fileSize = 0;
			var r = httpUtil.SendGetRequest(string.Format("api/Examinee/FileSize?identity={0}&userId={1}&fileName={2}",
				Uri.EscapeDataString(identity),
				userId,
				Uri.EscapeDataString(fileName)
			), true).Result;

			if (!CheckResponse(r.Result))
			{
				return false;
			}
			var responseResult = FileSizeResponseParser.Deserialize(r.Result);
			if (responseResult == null)
			{
				return false;
			}

			fileSize = responseResult.Result;
			return true;
		}

		/// <summary>
		/// Requests chunks of min(remaining, DOWNLOAD_BLOCK_SIZE) bytes and writes each at its
		/// offset in dataFolder/fileName. A 600000-byte file takes a request for 524288 bytes at
		/// position 0, then 75712 bytes at position 524288. Any response whose length differs from
		/// the requested size fails the file.
		/// </summary>
		private bool ImportFile(HTTPCommunicationUtil httpUtil, string identity, int userId, string dataFolder, string fileName, long fileSize)
		{
			long position = 0;
			while (position < fileSize)
			{
				long size = Math.Min(fileSize - position, DOWNLOAD_BLOCK_SIZE);
				var parameters = string.Format("identity={0}&userId={1}&fileName={2}&position={3}&size={4}", 
						Uri.EscapeDataString(identity), userId, Uri.EscapeDataString(fileName), position, size);
				var r = httpUtil.SendGetByteArrayRequest("api/Examinee/Download?" + parameters, true).Result;

				// A null response makes r?.Length null, which never equals size, so a missing body
				// is also treated as failure.
				if (r?.Length != size)
				{
					return false;
				}
				// A chunk that arrives after a cancel is discarded without being written. The
				// method returns true so the caller does not record an error; its own state check
				// ends the import.
				if (_state != STATE_IMPORT)
				{
					return true;
				}
				if (!FilesUtil.WriteFileBuffer(Path.Combine(dataFolder, fileName), position, r))
				{
					return false;
				}
				position += r.Length;
				//Изменение показателя загруженности
				_bytesTransfered += r.Length;
				_progressCaption = "Загружено " + FilesUtil.GetReadableFileSize(_bytesTransfered) + " из " + FilesUtil.GetReadableFileSize(_bytesForTransfer);

				if (_state != STATE_IMPORT)
				{
					return true;
				}
			}

			return true;
		}

		/// <summary>
		/// Returns the transferred fraction: 262144 of 1048576 bytes gives 0.25. The zero check
		/// returns 0 before the total is known, where float division would give NaN.
		/// </summary>
		public float GetProgress()
		{
			if (_bytesForTransfer == 0)
			{
				return 0;
			}
			return (float)_bytesTransfered / _bytesForTransfer;
		}

		public string GetProgressCaption()
		{
			return _progressCaption;
		}

		/// <summary>
		/// Works only during an active export. The worker notices the new state at its next check,
		/// and its finally block then deletes the examinee on the server.
		/// </summary>
		public bool CancelExport()
		{
			if (GetState() != STATE_EXPORT)
			{
				return false;
			}
			_state = STATE_EXPORT_CANCELING;
			this._progressCaption = "Отмена";

			return true;
		}

		/// <summary>
		/// Works only during an active import. Files already written to dataFolder are left in
		/// place.
		/// </summary>
		public bool CancelImport()
		{
			if (GetState() != STATE_IMPORT)
			{
				return false;
			}

			_state = STATE_IMPORT_CANCELING;
			return true;
		}

		public bool GetUsers(out string listJSON, out string errorMessage)
		{
			listJSON = null;
			errorMessage = null;

			if (!UpdateServerHost(out errorMessage))
			{
				return false;
			}
			
			var httpUtil = new HTTPCommunicationUtil(_baseAddr, _login, _password);
			// Returns the user list, re-serialized to JSON for the caller, with the same
			// three-level error reporting as GetExaminees.
			var r = httpUtil.SendGetRequest("api/User/UsersList", true).Result;

			if (string.IsNullOrEmpty(r.Result))
			{
				errorMessage = string.IsNullOrEmpty(r.ExceptionMessage) ? "Не удалось получить ответ от сервера" : r.ExceptionMessage;
				return false;
			}

			var users = UserListResponseParser.Deserialize(r.Result);
			if (users == null)
			{
				errorMessage = "Не удалось получить ответ от сервера";
				return false;
			}
			if (!users.Succeded())
			{
				errorMessage = users.ErrorMessage;
				return false;
			}

			listJSON = JsonConvert.SerializeObject(users.Result);
			return true;
		}

		/// <summary>
		/// Refuses only while a check is already running. _connectionState becomes CHECKING when
		/// the task starts, not when this method returns.
		/// </summary>
		public bool StartCheckingServerConnection()
		{
			if (_connectionState == CONNECTION_STATE_CHECKING)
			{
				return false;
			}

			Task.Factory.StartNew(() =>
			{
				CheckServerConnection();
			});

			return true;
		}

		/// <summary>
		/// Runs in order: discover the server, make sure the hosts file maps the server's host name
		/// to the address that answered, then send a quick request to the base URL. A response
		/// means CONNECTED, a certificate failure reported in LastError means INVALID_CERTIFICATE,
		/// and anything else, including any exception, means DISCONNECTED.
		/// </summary>
		private void CheckServerConnection()
		{
			try
			{
				_connectionState = CONNECTION_STATE_CHECKING;
				string errorMessage;
				if (!UpdateServerHost(out errorMessage))
				{
					_connectionState = CONNECTION_STATE_DISCONNECTED;
					return;
				}
				// _baseAddr is built from the server's host name, so requests reach the server
				// only if that name resolves to the replying address; the hosts entry provides
				// that mapping.
				if (!CheckAndWriteHostIp(_hostName, _ipAddr))
				{
					_connectionState = CONNECTION_STATE_WRONG_IP;
					return;
				}

				var httpUtil = new HTTPCommunicationUtil(_baseAddr, _login, _password);
				var r = httpUtil.SendQuickGetRequest("");
				if (r.Result != null)
				{
					_connectionState = CONNECTION_STATE_CONNECTED;
				}
				else if (httpUtil.LastError == HTTPCommunicationUtil.CommunicationError.RemoteCertificateInvalid)
				{
					_connectionState = CONNECTION_STATE_INVALID_CERTIFICATE;
				}
				else
				{
					_connectionState = CONNECTION_STATE_DISCONNECTED;
				}
			}
			catch
			{
				_connectionState = CONNECTION_STATE_DISCONNECTED;
			}
		}

		/// <summary>
		/// Short-circuits: if the hosts file already maps hostName to ipAddr, nothing is written.
		/// Otherwise, including when the name is absent, WriteHostIP rewrites the file, and its
		/// result becomes the return value.
		/// </summary>
		private bool CheckAndWriteHostIp(string hostName, string ipAddr)
		{
			string curIpAddr, errorMessage;
			return (ReadHostIP(hostName, out curIpAddr, out errorMessage) && ipAddr == curIpAddr) ||
				WriteHostIP(hostName, ipAddr, out errorMessage);
		}

		public int GetServerConnectionState() => _connectionState;

		public bool GetFolderContent(string path, out string contentJSON, out string errorMessage)
		{
			contentJSON = null;
			errorMessage = null;

			if (!UpdateServerHost(out errorMessage))
			{
				return false;
			}

			var httpUtil = new HTTPCommunicationUtil(_baseAddr, _login, _password);
			// The folder path is escaped into the query, and the server's listing is returned to
			// the caller as JSON.
			var r = httpUtil.SendGetRequest("api/Folder/Content?path=" + Uri.EscapeDataString(path), true).Result;

			if (string.IsNullOrEmpty(r.Result))
			{
				errorMessage = string.IsNullOrEmpty(r.ExceptionMessage) ? "Не удалось получить ответ от сервера" : r.ExceptionMessage;
				return false;
			}

			var content = FolderContentResponseParser.Deserialize(r.Result);
			if (content == null)
			{
				errorMessage = "Не удалось получить ответ от сервера";
				return false;
			}
			if (!content.Succeded())
			{
				errorMessage = content.ErrorMessage;
				return false;
			}

			contentJSON = JsonConvert.SerializeObject(content.Result);
			return true;
		}

		public bool GetAllUserExaminees(out string listJSON, out string errorMessage)
		{
			listJSON = null;
			errorMessage = null;

			if (!UpdateServerHost(out errorMessage))
			{
				return false;
			}

			var httpUtil = new HTTPCommunicationUtil(_baseAddr, _login, _password);
			// Returns the examinees of all users in one call, using the same response handling as
			// GetExaminees.
			var r = httpUtil.SendGetRequest("api/Examinee/AllUserExaminees", true).Result;

			if (string.IsNullOrEmpty(r.Result))
			{
				errorMessage = string.IsNullOrEmpty(r.ExceptionMessage) ? "Не удалось получить ответ от сервера" : r.ExceptionMessage;
				return false;
			}

			var examinees = ExamineeListResponseParser.Deserialize(r.Result);
			if (examinees == null)
			{
				errorMessage = "Не удалось получить ответ от сервера";
				return false;
			}
			if (!examinees.Succeded())
			{
				errorMessage = examinees.ErrorMessage;
				return false;
			}

			listJSON = JsonConvert.SerializeObject(examinees.Result);
			return true;
		}

		/// <summary>
		/// Replaces the {IP_ADDR} placeholder in the reply text with the sender's address before
		/// parsing, then sets IPAddr explicitly. Unparsable datagrams are ignored silently so that
		/// one bad reply does not stop the listener.
		/// </summary>
		private void TryAddServeInfo(byte[] receiveBytes, string ipAddr)
		{
			try
			{
				var serverInfoParser = ServerInfoParser.Deserialize(
					Encoding.UTF8.GetString(receiveBytes).Replace("{IP_ADDR}", ipAddr));
				if (serverInfoParser == null)
				{
					return;
				}

				serverInfoParser.IPAddr = ipAddr;
				TryAddServeInfo(serverInfoParser);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// The first reply for each Identity wins; later replies from the same server are dropped.
		/// </summary>
		private void TryAddServeInfo(ServerInfoParser serverInfoParser)
		{
			if (_serverInfoList.Exists((ServerInfoParser si) => si.Identity.Equals(serverInfoParser.Identity)))
			{
				return;
			}
			_serverInfoList.Add(serverInfoParser);
		}

		/// <summary>
		/// Thread body for StartServerSearch. It sends the search datagrams first, then binds
		/// LOCAL_PORT and adds every reply until Receive throws. That happens when StopServerSearch
		/// closes the socket or aborts the thread, and the exception is swallowed.
		/// </summary>
		private void ExecReceiver()
		{
			SendSearchRequest();
			try
			{
				_listenClient = new UdpClient(LOCAL_PORT);
				IPEndPoint groupEP = null;
				while (true)
				{
					byte[] receiveBytes = _listenClient.Receive(ref groupEP);
					TryAddServeInfo(receiveBytes, groupEP.Address.ToString());
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Resolves each known host name through DNS and sends the search datagram from the given
		/// local address to every resolved address. A name that fails to resolve is skipped.
		/// </summary>
		private void SendSearchRequestToKnownHostsFromIP(string ipAddress)
		{
			foreach (var hostName in _knownHosts)
			{
				try
				{
					foreach (var address in Dns.GetHostAddresses(hostName))
					{
						SendSearchRequestFromIP(address, ipAddress);
					}
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Binds to the given local address on LOCAL_PORT so the datagram leaves through that
		/// interface, sends the fixed search payload to address:REMOTE_PORT, and always closes the
		/// socket. Errors are swallowed, so a failed send simply produces no reply.
		/// </summary>
		private void SendSearchRequestFromIP(IPAddress address, string ipAddress)
		{
			UdpClient sendClient = null;
			try
			{
				sendClient = new UdpClient(new IPEndPoint(IPAddress.Parse(ipAddress), LOCAL_PORT));
				sendClient.EnableBroadcast = true;
				IPEndPoint sendEndPoint = new IPEndPoint(address, REMOTE_PORT);
				byte[] sendBytes = Encoding.UTF8.GetBytes("DS_BROADCAST");
				sendClient.Send(sendBytes, sendBytes.Length, sendEndPoint);
			}
			catch (Exception)
			{
			}
			finally
			{
				if (sendClient != null)
				{
					sendClient.Close();
				}
			}
		}

		/// <summary>
		/// Considers only Ethernet and Wi-Fi interfaces that are up. For each of their IPv4 unicast
		/// addresses it sends to the known hosts and then to the limited broadcast address.
		/// </summary>
		private void SendSearchRequest()
		{
			foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (nic.NetworkInterfaceType != NetworkInterfaceType.Wireless80211 &&
					nic.NetworkInterfaceType != NetworkInterfaceType.Ethernet)
				{
					continue;
				}
				if (nic.OperationalStatus != OperationalStatus.Up)
				{
					continue;
				}

				IPInterfaceProperties properties = nic.GetIPProperties();
				foreach (UnicastIPAddressInformation address in properties.UnicastAddresses)
				{
					if (address.Address.AddressFamily != AddressFamily.InterNetwork)
					{
						continue;
					}
					SendSearchRequestToKnownHostsFromIP(address.Address.ToString());
					SendSearchRequestFromIP(IPAddress.Broadcast, address.Address.ToString());
				}
			}
		}
		
		/// <summary>
		/// Stops any running search and clears earlier results before starting a new listener
		/// thread. Results accumulate until StopServerSearch and can be polled with GetServerList.
		/// </summary>
		public bool StartServerSearch()
		{
			StopServerSearch();
			_serverInfoList.Clear();

			_listenThread = new Thread(new ThreadStart(ExecReceiver));
			_listenThread.Start();

			return true;
		}

		/// <summary>
		/// Closing the socket first unblocks the pending Receive. Abort and a Join of up to 5
		/// seconds then end the thread before the fields are cleared.
		/// </summary>
		public void StopServerSearch()
		{
			if (_listenThread == null)
			{
				return;
			}

			_listenClient?.Close();

			_listenThread.Abort();
			_listenThread.Join(5000);
			_listenThread = null;
			_listenClient = null;
		}

		/// <summary>
		/// Returns a snapshot of the servers found so far as a JSON array. The return value is true
		/// in every case.
		/// </summary>
		public bool GetServerList(out string listJSON)
		{
			listJSON = JsonConvert.SerializeObject(_serverInfoList);
			return true;
		}

		/// <summary>
		/// Unlike TryAddServeInfo, this does not substitute {IP_ADDR}. Parse errors return null so
		/// the caller can skip the datagram.
		/// </summary>
		private ServerInfoParser TryDeserializeResponse(byte[] receiveBytes)
		{
			try
			{
				return ServerInfoParser.Deserialize(Encoding.UTF8.GetString(receiveBytes));
			}
			catch (Exception)
			{
				return null;
			}
		}

		private void ExecGetServerHostReceiver()
		{
			SendSearchRequest();
			try
			{
				_listenGetServerClient = new UdpClient(LOCAL_PORT);
				IPEndPoint groupEP = null;
				while (string.IsNullOrEmpty(_baseAddr))
				{
					byte[] receiveBytes = _listenGetServerClient.Receive(ref groupEP);
					var serverInfo = TryDeserializeResponse(receiveBytes);
					if (serverInfo == null)
					{
						continue;
					}

					//Проверять на совпадение идентификаторов сервера.
					if (serverInfo.Identity != this._serverIdentity)
					{
						continue;
					}

					_hostName = serverInfo.HostName;
					// The address is taken from the UDP sender, not from the reply body.
					_ipAddr = groupEP.Address.ToString();
					var httpProtocol = _useHttps ? "https://" : "http://";
					_baseAddr = httpProtocol + serverInfo.BaseAddr.Replace("{HOST_NAME}", serverInfo.HostName);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Returns at once when a base address is cached. Otherwise it starts the discovery thread
		/// and polls every 50 ms for up to 3000 ms, about 60 polls. The finally block stops the
		/// listener whether or not a server answered. The lock is held during the wait, so
		/// concurrent callers block and then take the cached fast path.
		/// </summary>
		public bool UpdateServerHost(out string errorMessage)
		{
			lock (_getServerHostLockObj)
			{
				errorMessage = "";
				if (!string.IsNullOrEmpty(_baseAddr))
				{
					return true;
				}

				try
				{
					StartGetServerHost();
					int waitTimeOutMs = 3000;
					var tStart = DateTime.Now;
					var tCur = DateTime.Now;
					while (string.IsNullOrEmpty(_baseAddr) && (tCur - tStart).TotalMilliseconds < waitTimeOutMs)
					{
						Thread.Yield();
						Thread.Sleep(50);
						tCur = DateTime.Now;
					}

					if (string.IsNullOrEmpty(_baseAddr))
					{
						errorMessage = "Не удалось получить адрес сервера";
						return false;
					}

					return true;
				}
				finally
				{
					StopGetServerHost();
				}
			}
		}

		/// <summary>
		/// Stores the new thread in _listenGetServerThread, which StopGetServerHost uses to end it.
		/// </summary>
		public void StartGetServerHost()
		{
			_listenGetServerThread = new Thread(new ThreadStart(ExecGetServerHostReceiver));
			_listenGetServerThread.Start();
		}

		/// <summary>
		/// Same shutdown order as StopServerSearch: close the socket to unblock Receive, then
		/// abort, join and clear.
		/// </summary>
		public void StopGetServerHost()
		{
			if (this._listenGetServerThread == null)
			{
				return;
			}

			_listenGetServerClient?.Close();

			_listenGetServerThread.Abort();
			_listenGetServerThread.Join(5000);
			_listenGetServerThread = null;
			_listenGetServerClient = null;
		}

		/// <summary>
		/// Also performs discovery, which AddFirstUser and CheckUser rely on for _baseAddr. A null
		/// result from the server counts as "no user exists".
		/// </summary>
		public bool CheckFirstUserExists(out bool exists, out string errorMessage)
		{
			errorMessage = "";
			exists = false;

			if(!UpdateServerHost(out errorMessage))
			{
				return false;
			}

			var httpUtil = new HTTPCommunicationUtil(_baseAddr, _login, _password);
			var r = httpUtil.SendGetRequest("api/User/FirstUserExists", true).Result;
			if (string.IsNullOrEmpty(r.Result))
			{
				errorMessage = string.IsNullOrEmpty(r.ExceptionMessage) ? "Не удалось получить ответ от сервера" : r.ExceptionMessage;
				return false;
			}

			var responseResult = ResponseParser<bool?>.Deserialize(r.Result);
			if (responseResult == null)
			{
				errorMessage = "Не удалось получить ответ от сервера";
				return false;
			}
			if (!responseResult.Succeded())
			{
				errorMessage = responseResult.ErrorMessage;
				return false;
			}

			exists = responseResult.Result == true;

			return true;
		}

		/// <summary>
		/// If any user already exists, the credentials are verified. Otherwise they are used to
		/// create the first user.
		/// </summary>
		public bool AddOrCheckUser(string login, string password, out string errorMessage)
		{
			if (!CheckFirstUserExists(out bool exists, out errorMessage))
			{
				return false;
			}

			if (exists)
			{
				return CheckUser(login, password, out errorMessage);
			}

			return AddFirstUser(login, password, out errorMessage);
		}

		private bool AddFirstUser(string login, string password, out string errorMessage)
		{
			errorMessage = "";

			// The client is still built with the credentials from Init; the new account's login
			// and password travel in the JSON body as {"Login":...,"Password":...}.
			var httpUtil = new HTTPCommunicationUtil(_baseAddr, _login, _password);
			var json = new Dictionary<string, string>()
			{
				{ "Login", login },
				{ "Password", password }
			};

			var r = httpUtil.SendPostJSONRequest("api/User/AddFirstUser", JsonConvert.SerializeObject(json), false).Result;
			if (string.IsNullOrEmpty(r.Result))
			{
				errorMessage = string.IsNullOrEmpty(r.ExceptionMessage) ? "Не удалось получить ответ от сервера" : r.ExceptionMessage;
				return false;
			}

			var responseResult = ResponseParser<string>.Deserialize(r.Result);
			if (responseResult == null)
			{
				errorMessage = "Не удалось получить ответ от сервера";
				return false;
			}
			if (!responseResult.Succeded())
			{
				errorMessage = responseResult.ErrorMessage;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Verifies credentials by requesting a token with login and password as query parameters,
		/// with null sent as an empty string. Only success or failure is kept; the returned token
		/// is discarded.
		/// </summary>
		private bool CheckUser(string login, string password, out string errorMessage)
		{
			errorMessage = "";

			var httpUtil = new HTTPCommunicationUtil(_baseAddr, _login, _password);
			var r = httpUtil.SendGetRequest("api/Authorization/token?login=" + Uri.EscapeDataString(login ?? "") + "&password=" + Uri.EscapeDataString(password ?? ""), false).Result;

			if (string.IsNullOrEmpty(r.Result))
			{
				errorMessage = string.IsNullOrEmpty(r.ExceptionMessage) ? "Не удалось получить ответ от сервера" : r.ExceptionMessage;
				return false;
			}

			var responseResult = ResponseParser<string>.Deserialize(r.Result);
			if (responseResult == null)
			{
				errorMessage = "Не удалось получить ответ от сервера";
				return false;
			}
			if (!responseResult.Succeded())
			{
				errorMessage = responseResult.ErrorMessage;
				return false;
			}
			return true;
		}
		#endregion

		#region IDianaRestClient Members
		public bool GetVersion(out string version)
		{
			version = Assembly.GetExecutingAssembly()?.GetName()?.Version?.ToString();
			return !string.IsNullOrEmpty(version);
		}

		public bool OpenInBrowser(out string errorMessage)
		{
			errorMessage = null;
			if (!UpdateServerHost(out errorMessage))
			{
				return false;
			}

			// Process.Start hands the server's base URL to the system, which opens it in the
			// default handler.
			System.Diagnostics.Process.Start(_baseAddr);
			return true;
		}

		//Строка файла hosts: IP-адрес и имя хоста целиком
		private static string HostLinePattern(string hostName)
		{
			// Builds a regex for one hosts-file entry: optional whitespace, the IPv4 address
			// captured in group 1, whitespace, and the escaped host name. The (?!\S) lookahead
			// requires the name to end there, so "srv" does not match an entry for "srv2".
			return @"\s*((" + IP_ADDR_PATTERN + @")\s+" + Regex.Escape(hostName) + @"(?!\S)";
		}

		/// <summary>
		/// Scans the Windows hosts file line by line and returns group 1 (the address) of the first
		/// matching line. If no line matches, it returns false with a message. Errors opening the
		/// file are not caught here.
		/// </summary>
		public bool ReadHostIP(string hostName, out string ipAddr, out string errorMessage)
		{
			ipAddr = null;
			errorMessage = null;

			string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");

			using (StreamReader sr = new StreamReader(path))
			{
				string line;
				while ((line = sr.ReadLine()) != null)
				{
					var regex = new Regex(HostLinePattern(hostName));
					var matches = regex.Matches(line);
					if (matches.Count > 0 && matches[0].Groups.Count > 1)
					{
						ipAddr = matches[0].Groups[1].Value;
						return true;
					}
				}
			}

			errorMessage = "Имя хоста не найдено";
			return false;
		}

		/// <summary>
		/// Accepts only DNS-type names, so IP literals and invalid names are rejected before the
		/// file is touched. All lines are read before the StreamWriter truncates the file; each
		/// matching line is replaced with "ip host", and the entry is appended if none matched.
		/// Write errors are returned in errorMessage, but a failure in ReadAllLines propagates to
		/// the caller.
		/// </summary>
		public bool WriteHostIP(string hostName, string ipAddr, out string errorMessage)
		{
			errorMessage = null;
			if (Uri.CheckHostName(hostName) != UriHostNameType.Dns)
			{
				errorMessage = "Недопустимое имя хоста";
				return false;
			}

			string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");
			var lines = File.ReadAllLines(path);
			try
			{
				using (StreamWriter sw = new StreamWriter(path))
				{
					//Если есть запись в файле, то изменить её
					bool isChanged = false;
					foreach (var line in lines)
					{
						string resultLine;
						if (Regex.Matches(line, HostLinePattern(hostName)).Count > 0)
						{
							resultLine = ipAddr + " " + hostName;
							isChanged = true;
						}
						else
						{
							resultLine = line;
						}
						sw.WriteLine(resultLine);
					}

					//Если записи нет в файле, то добавить её в конец
					if (!isChanged)
					{
						sw.WriteLine(ipAddr + " " + hostName);
					}
				}

				return true;
			}
			catch (Exception e)
			{
				errorMessage = e.Message;
				return false;
			}
		}

		/// <summary>
		/// Null until a discovery reply has been accepted.
		/// </summary>
		public string GetCurServerHostName() => _hostName;

		public string GetCurServerIP() => _ipAddr;

		public bool OpenCertificateInstallPage(out string errorMessage)
		{
			errorMessage = null;

			if (!UpdateServerHost(out errorMessage))
			{
				return false;
			}

			// Always plain http to the server's raw address, using the IP from discovery rather
			// than the host name.
			System.Diagnostics.Process.Start("http://" + _ipAddr + "/certificates/install");
			return true;
		}

		/// <summary>
		/// The known-host list is read by SendSearchRequest on the next discovery or search.
		/// </summary>
		public void ClearKnownHosts()
		{
			_knownHosts.Clear();
		}

		/// <summary>
		/// Duplicates are not filtered; a name added twice is searched twice.
		/// </summary>
		public void AddKnownHost(string hostName)
		{
			_knownHosts.Add(hostName);
		}
		#endregion
	}
}

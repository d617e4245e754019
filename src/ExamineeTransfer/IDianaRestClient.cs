/*
 * Declares a COM-visible contract that late-bound callers use through fixed dispatch IDs rather
 * than .NET types. Most members report success as a bool return. They hand back error text and
 * lists as out strings, with lists encoded as JSON, so every value crosses the COM boundary as a
 * plain string, number or flag. Init takes the server identity, credentials and an HTTPS flag.
 */
using System;
using System.Runtime.InteropServices;

namespace Soltenia
{
    /// <summary>
    /// The interface GUID identifies this contract to COM clients, so changing it breaks callers
    /// already bound to the old identifier.
    /// </summary>
    [Guid("48539D56-EF4A-4341-9474-1595FAEC16A9"), ComVisible(true)]
    public interface IDianaRestClient
    {
        /// <summary>
        /// DispIds run from 1 to 30 with no gaps. Clients that dispatch by number depend on each ID
        /// staying with the same member.
        /// </summary>
        [DispId(1)]
        void Init(string serverIdentity, string login, string password, bool useHttps);

        [DispId(2)]
        bool StartExportExaminee(string caption, string identity, string examineePath, string dataFolder, string addFilesListJSON);

        [DispId(3)]
        bool StartImportExaminee(string identity, int userId, string dataFolder);

        [DispId(4)]
        float GetProgress();

        [DispId(5)]
        string GetProgressCaption();

        [DispId(6)]
        int GetState();

        /// <summary>
        /// The user ID array is marshaled as a SAFEARRAY of 32-bit integers, the array form that
        /// automation clients pass natively.
        /// </summary>
        [DispId(7)]
        bool GetExaminees(string sortBy, string sortType, int offset, int count, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)] int[] users, out string listJSON, out string errorMessage);

        /// <summary>
        /// Uses the same SAFEARRAY of 32-bit integers as GetExaminees.
        /// </summary>
        [DispId(8)]
        bool GetExamineesCount([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)] int[] users, out int count, out string errorMessage);

        [DispId(9)]
        bool DeleteExaminee(string identity, out string errorMessage);

        [DispId(10)]
        bool CancelExport();

        [DispId(11)]
        bool CancelImport();

        [DispId(12)]
        bool GetUsers(out string listJSON, out string errorMessage);

        [DispId(13)]
        bool StartCheckingServerConnection();

        [DispId(14)]
        int GetServerConnectionState();

        [DispId(15)]
        bool GetFolderContent(string path, out string contentJSON, out string errorMessage);

        [DispId(16)]
        bool GetAllUserExaminees(out string listJSON, out string errorMessage);

        [DispId(17)]
        bool StartServerSearch();

        [DispId(18)]
        void StopServerSearch();

        [DispId(19)]
        bool GetServerList(out string listJSON);

        [DispId(20)]
        bool CheckFirstUserExists(out bool exists, out string errorMessage);

        [DispId(21)]
        bool AddOrCheckUser(string login, string password, out string errorMessage);

        [DispId(22)]
        bool GetVersion(out string version);

        [DispId(23)]
        bool OpenInBrowser(out string errorMessage);

        [DispId(24)]
        bool ReadHostIP(string hostName, out string ipAddr, out string errorMessage);

        [DispId(25)]
        bool WriteHostIP(string hostName, string ipAddr, out string errorMessage);

        [DispId(26)]
        string GetCurServerHostName();

        [DispId(27)]
        string GetCurServerIP();

        [DispId(28)]
        bool OpenCertificateInstallPage(out string errorMessage);

        [DispId(29)]
        void ClearKnownHosts();

        [DispId(30)]
        void AddKnownHost(string hostName);
    }
}

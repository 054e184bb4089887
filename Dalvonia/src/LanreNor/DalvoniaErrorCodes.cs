/*
 * Numeric error and status codes, some shared with a server. Values fall in bands: 0 for success,
 * then bands starting at 2000, 4000 and 5000. Within each band a member without an explicit value
 * is one more than the member before it.
 */
namespace LanreNor
{
    public enum DalvoniaErrorCodes
    {
        Success = 0,
        /// <summary>
        /// AuthenticationError follows as 2001, and so on, so reordering or inserting members here
        /// shifts every implicit value after them.
        /// </summary>
        RequiredMemberNotSent = 2000,
        AuthenticationError,
        AccountExpired,
        AccountSuspended,
        AccountQuotaExceeded,
        UserSuspended,
        InvalidUsername,
        InvalidPassword,
        UserSeatExceeded,
        /// <summary>
        /// Set explicitly to 2010, so 2009 is never produced; UserSeatExceeded above is 2008.
        /// </summary>
        UserQuotaExceeded = 2010,
        MachineQuotaExceeded,
        MachineSuspended,
        MachineGUIDNotSent,
        ArchiveMachine,
        DeletedMachine,
        NoPendingServer,
        InternalException,
        DBError,
        DedupError,
        DedupExist,
        DedupNotExist,
        UploadIDNotExists,
        AmazonException,
        WebException,
        IOException,
        OperationFailed,
        NotFound,
        BuildNumberError,
        InvalidActionHeader,
        AccountColdQuotaExceeded,
        UserColdQuotaExceeded,
        MachineColdQuotaExceeded,
        /// <summary>
        /// 2033 matches the implicit count after MachineColdQuotaExceeded (2032), so adding a
        /// member between 2010 and here would give two members the value 2033, which C# allows
        /// without error.
        /// </summary>
        MissingParameters = 2033,
        InvalidEmail,
        UsedEmail,
        PlanError,
        InsertUserError,
        CountryNotSupportedError,
        FreeUserNotSubscribed,
        FreeUserNotSignup,
        TimeOut,
        HasRestoreJobsBefore,
        /// <summary>
        /// Starts the 4000 band; HasRestoreJobsBefore above ends at 2042.
        /// </summary>
        Terminate = 4000,
        SettingsError,
        InvalidArguments,
        IoError,
        ServerAuthenticationError,
        ServerCredentialsMismatch,
        LowSpaceInstantStorageError,
        LowSpaceColdStorageError,
        MissingOnlineSetup,
        Activated,
        ActivatedWithPolicy,
        PendingPolicyEncryption,
        OlderMachinesDetected,
        ActivateNewMachine,
        NeedAuthCred,
        NeedVerifyOnly,
        NeedVerifyandAuthCred,
        Activating,
        DataSelection,
        SecurityOptions,
        Restore,
        CESWizard,
        AccessDenied,
        PluginError,
        ProtocolError,
        ConnectionError,
        InvalidSession,
        InvalidTimeStamp,
        FileAborted,
        DiskFullError,
        CESDiskFullError,
        InvalidConnectionType,
        /// <summary>
        /// As with 2033, this equals the implicit next value after InvalidConnectionType (4031), so
        /// inserting above it creates a duplicate.
        /// </summary>
        NotPremiumAccount = 4032,
        FramwWorkMachineConfigError,
        MissMatchModificationDate,
        FilePaused,

        /// <summary>
        /// Codes the client raises itself, outside the server's numbering.
        /// </summary>
        EncryptionError = 5000,
        /// <summary>
        /// Counts on from EncryptionError, so this is 5001.
        /// </summary>
        XSPTransactionNotExist,
        EC_UNEXPECTED,
        BACKUP_MANAGER_ERROR,
        CLIENTERROR_BACKUPFAILED,
        SERVERERROR_HASHCALCFAILED,
        FileNotFoundOnlineAndShouldBeReProcessed,
        ERROR_RESTORE_INTEGRITY_LOST,
        E_DALVONIA_COLD_STORAGE_FILE_FAILED,
        E_DALVONIA_DOWNLOAD_VERIFICATION_FAILED,
        /// <summary>
        /// Last client code, valued 5010.
        /// </summary>
        RESTORE_FILE_SKIPPED
    }
}

namespace LanreNor
{
    /// <summary>
    /// Explicit anchors fix the numeric codes. Members without one count up from the previous
    /// value, so inserting a member shifts every later code.
    /// </summary>
    public enum DalvoniaErrorCodes
    {
        Success = 0,
        /// <summary>
        /// Codes from 2000 up to HasRestoreJobsBefore at 2042 run in sequence, apart from the gap
        /// described below.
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
        /// Pinned at 2010, so 2009 is unused. InvalidPassword is 2007 and UserSeatExceeded is 2008.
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
        /// Pinned at 2033, which matches the count: MachineColdQuotaExceeded is 2032.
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
        /// Starts the 4000 block. SettingsError is 4001 and InvalidConnectionType is 4031.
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
        /// Pinned at 4032, so the last members are 4033, 4034 and FilePaused at 4035.
        /// </summary>
        NotPremiumAccount = 4032,
        FramwWorkMachineConfigError,
        MissMatchModificationDate,
        FilePaused,

        /// <summary>
        /// Codes the client raises itself, outside the server's numbering.
        /// </summary>
        EncryptionError = 5000,
        XSPTransactionNotExist,
        EC_UNEXPECTED,
        BACKUP_MANAGER_ERROR,
        CLIENTERROR_BACKUPFAILED,
        SERVERERROR_HASHCALCFAILED,
        FileNotFoundOnlineAndShouldBeReProcessed,
        ERROR_RESTORE_INTEGRITY_LOST,
        E_DALVONIA_COLD_STORAGE_FILE_FAILED,
        E_DALVONIA_DOWNLOAD_VERIFICATION_FAILED,
        RESTORE_FILE_SKIPPED,

        #region Other names the parts use for the same codes

        NoError = Success,
        NO_ERROR = Success,
        E_NO_ERROR = Success,
        E_DALVONIA_SUCCESS = Success,
        ERROR_SUCCESS = Success,
        EC_SUCCESS = Success,
        ERR_NONE = Success,
        ErrorSuccess = Success,
        ProcessCompletedSuccessfully = Success,
        OK = Success,
        ZZ_ERROR_CODE_OK = Success,
        CLIENT_ON_PROGRESS_OPERATION_SUCCESS = Success,
        success = Success,

        InAuthCredentials = AuthenticationError,
        CLIENT_AUTHENTICATION_ERROR = AuthenticationError,
        authenticationError = AuthenticationError,
        ErrInvalidUsernameOrPass = AuthenticationError,
        ERROR_INVALID_PASSWORD = AuthenticationError,
        OnlineError_ProxyAuthentication = AuthenticationError,

        XSPAccountExpired = AccountExpired,
        XSP_AccountExpired = AccountExpired,
        SERVER_ACCOUNT_EXPIRED = AccountExpired,
        ErrUserAccountExpired = AccountExpired,
        ERROR_NOT_AUTHORIZED = AccountExpired,
        OnlineError_UserExpired = AccountExpired,

        AccountSoapExceptionCase3 = AccountSuspended,
        XSPAccountSuspended = AccountSuspended,
        XSP_AccountSuspended = AccountSuspended,
        SERVER_ACCOUNT_SUSPENDED = AccountSuspended,
        ErrUserAccountSuspended = AccountSuspended,
        ERROR_ACCOUNT_DISABLED = AccountSuspended,
        OnlineError_PaymentIssue = AccountSuspended,

        AccountSoapExceptionCase5 = AccountQuotaExceeded,
        XSPAccountQuotaExceeded = AccountQuotaExceeded,
        ERROR_ACCOUNT_CREDIT_FINISHED = AccountQuotaExceeded,
        OnlineError_UserDontHaveEnoughSpace = AccountQuotaExceeded,

        XSPUserSuspended = UserSuspended,
        XSP_UserSuspended = UserSuspended,
        SERVER_USER_SUSPENDED = UserSuspended,
        ErrUserAccountConnectionSuspended = UserSuspended,
        ERROR_ROLE_USER_SUSPENDED = UserSuspended,
        OnlineError_ServerSuspened = UserSuspended,

        ERROR_INVALID_USERNAME = InvalidUsername,
        OnlineError_UserNameWrong = InvalidUsername,

        UserQuotaException = UserQuotaExceeded,
        XSPUsersQuotaExceeded = UserQuotaExceeded,

        AccountSoapExceptionCase2 = MachineQuotaExceeded,
        XSPMachineQuotaExceeded = MachineQuotaExceeded,

        AccountSoapExceptionError = MachineSuspended,
        XSPMachineSuspended = MachineSuspended,
        XSP_MachineSuspended = MachineSuspended,
        SERVER_MACHINE_SUSPENDED = MachineSuspended,

        ErrMachineDoesNotBelongToAccount = MachineGUIDNotSent,
        ERROR_INVALID_COMPUTERID = MachineGUIDNotSent,

        ERROR_ACCOUONT_ARCHIVED = ArchiveMachine,
        OnlineError_ArchiveExpired = ArchiveMachine,

        AccountSoapExceptionCase4 = DeletedMachine,
        XSPMachineDeleted = DeletedMachine,
        ERROR_ACCOUONT_DELETED = DeletedMachine,
        OnlineError_ArchiveDeleted = DeletedMachine,

        OnlineError_NoActiveServer = NoPendingServer,

        AccountSoapExceptionCase = InternalException,
        InternalError = InternalException,
        XSP_InternalException = InternalException,
        SERVER_INTERNAL_EXCEPTION = InternalException,
        Exception = InternalException,

        XSPDedupExist = DedupExist,

        AccountSoapExceptionCase7 = UploadIDNotExists,

        SERVER_SETTINGS_ERROR = SettingsError,
        settingsError = SettingsError,

        EC_INVALID_ARGUMENT = InvalidArguments,

        IOError = IoError,
        XSP_IoError = IoError,
        CLIENT_FILE_WRITE_ERROR = IoError,
        SocketIOError = IoError,

        XSPValidationFailed = AccessDenied,

        XSP_CommunicationException = ConnectionError,
        CLIENT_ON_PROGRESS_HTTP_EXCEPTION_ERROR = ConnectionError,
        restWSError = ConnectionError,
        SocketOtherError = ConnectionError,
        OfflineConnectionError = ConnectionError,
        ERROR_RESTORE_CONNECTION_LOST = ConnectionError,
        OfflineRestoreDownloadFailure = ConnectionError,

        ErrSessionExpired = InvalidSession,

        XSP_InvalidTimestamp = InvalidTimeStamp,
        SERVER_INVALID_TIMESTAMP = InvalidTimeStamp,

        TransactionAbortedByUser = FileAborted,

        DiskSpaceError = DiskFullError,

        DALVONIA_FILE_DOES_NOT_EXIST_4031 = InvalidConnectionType,

        FilePause = FilePaused,

        #endregion
    }
}

/*
 * Base for the SQL clients. It owns one SqlConnection, opened with Windows integrated security
 * against the database the derived class names, and records the server only after the open
 * succeeds. Derived classes call ValidateDatabaseOpen before queries that need the connection.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;

namespace OSIsoft.Setup.AF
{
    public abstract class AfSqlClient : IDisposable
    {
        #region Public Properties

        public abstract string DatabaseName { get; }
        #endregion

        #region Non-Public Properties

        /// <summary>
        /// Empty until Open succeeds; ValidateDatabaseOpen uses it as the flag for an open
        /// connection.
        /// </summary>
        protected string ServerUrl { get; private set; }

        [SuppressMessage("Microsoft.Reliability", "CA2006:UseSafeHandleToEncapsulateNativeResources")]
        protected SqlConnection SqlConnection { get; private set; }
        #endregion

        #region Public Methods

        public void Open(String serverUrl)
        {
            if (serverUrl == null)
            {
                throw new NullReferenceException(nameof(serverUrl));
            }
            // Cleared before reconnecting, so a failed Open leaves the client marked as not open;
            // any earlier connection is disposed first.
            ServerUrl = string.Empty;
            SqlConnection?.Dispose();
            SqlConnection = new SqlConnection("server=" + serverUrl + ";Integrated Security=true;database=" +
                                              DatabaseName + ";connection timeout=30");
            try
            {
                SqlConnection.Open();
                ServerUrl = serverUrl;
            }
            catch (Exception e)
            {
                // Every open failure surfaces as OpenDatabaseValidationException carrying the
                // server and the original message text.
                throw new OpenDatabaseValidationException("Failed to open a connection to SQL Database: " + serverUrl +
                                                          ". " + e.Message);
            }
        }
        #endregion

        #region Non-Public Members

        [SuppressMessage("Microsoft.Usage", "CA2213")]
        protected void ValidateDatabaseOpen()
        {
            if (string.IsNullOrWhiteSpace(ServerUrl))
            {
                throw new InvalidOperationException(
                    "Open() must be called for database " + DatabaseName + " before calling this function.");
            }
        }
        #endregion

        #region Disposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the managed connection is released; nothing is done when disposing is false.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                SqlConnection?.Dispose();
            }
        }
        #endregion
    }
}

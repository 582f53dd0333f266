/*
 * Persists queued messages in a SQL Server Compact database through LINQ to SQL. Message maps a
 * row, and MessageStorageContext loads rows oldest first, queues inserts and submits them.
 * Loading, schema updates and submits run through RunWithDbSizeCheck. When the file exceeds its
 * maximum size, that check deletes and recreates the database, losing all stored messages, and
 * throws DatabaseRecreatedException. UpdateDbIfNeed recreates the database when its columns do not
 * match the current mapping.
 */
namespace Brarovo.Front.Api.Transport.MessagesQueue
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Linq;
    using System.Data.Linq.Mapping;
    using System.Data.SqlServerCe;
    using System.Linq;

    using global::iikoTransport.RabbitMqClient;
    using global::iikoTransport.Utils;

    using Infrastructure;

    [Table(Name = "Message")]
    public sealed class Message
    {
        [Column(IsPrimaryKey = true)]
        public Guid Id { get; set; }

        /// <summary>
        /// The Route property is stored in the column "name".
        /// </summary>
        [Column(CanBeNull = false,
            DbType = "ntext",
            UpdateCheck = UpdateCheck.Never,
            Name = "name")]
        public string Route { get; set; }

        /// <summary>
        /// The row holds the number produced by ToUnixTime; reading it back sets CreatedAtDateTime
        /// through ToDateTime, which itself is not mapped.
        /// </summary>
        [Column(CanBeNull = false)]
        public long CreatedAt
        {
            get => CreatedAtDateTime.ToUnixTime();
            set => CreatedAtDateTime = value.ToDateTime();
        }

        public DateTime CreatedAtDateTime { get; private set; }

        /// <summary>
        /// Has no Column attribute, so it is never stored and loaded rows always have false.
        /// </summary>
        public bool IsTemporary { get; set; }

        [Column(CanBeNull = false)]
        public Guid CorrelationId { get; set; }

        /// <summary>
        /// The ReplyTo property is stored in the column "queue".
        /// </summary>
        [Column(CanBeNull = false,
            Name = "queue")]
        public string ReplyTo { get; set; }

        [Column(DbType = "ntext",
            UpdateCheck = UpdateCheck.Never)]
        public string Data { get; private set; }

        [Column]
        public int? Expiration { get; set; }

        [Column]
        public int? RevisionEntityType { get; set; }

        /// <summary>
        /// LINQ to SQL uses this constructor to build loaded rows; the Obsolete attribute makes any
        /// other use produce a warning.
        /// </summary>
        [Obsolete("Нужен только для мапинга в базу.")]
        public Message()
        {
        }

        public Message(
            string data,
            string route,
            Guid correlationId,
            global::iikoTransport.SyncService.Contracts.Front.FrontSyncEntityType? revisionEntityType = null,
            string replyTo = "")
        {
            Id = Guid.NewGuid();
            // Uses UTC, so ordering by CreatedAt does not depend on the machine's time zone.
            CreatedAtDateTime = DateTime.UtcNow;

            Data = data;
            Route = route;
            CorrelationId = correlationId;
            // The enum is stored as its integer value; null stays null.
            RevisionEntityType = (int?) revisionEntityType;
            ReplyTo = replyTo;
        }

        public override string ToString()
        {
            return $"Id: {Id}, CorrelationId: {CorrelationId}, Route: {Route}";
        }
    }

    public sealed class MessageStorageContext : DataContext
    {
        /// <summary>
        /// Native SQL CE error number treated as "database file too big".
        /// </summary>
        private const int DbTooBigErrorCode = 25104;

        public MessageStorageContext(IDbConnection dbConnection)
            : base(dbConnection)
        {
        }

        public Table<Message> Messages => GetTable<Message>();

        public IEnumerable<Message> LoadAllNotSentMessages()
        {
            // ToArray runs the query inside the check; deferred execution would let size errors
            // escape it.
            return RunWithDbSizeCheck(
                () => Messages
                    .OrderBy(message => message.CreatedAt)
                    .ToArray());
        }

        public void ScheduleNewMessage(Message message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            // Only queues the row; nothing is written until SubmitChanges.
            Messages.InsertOnSubmit(message);
        }

        public void CreateDbIfNeeded()
        {
            if (!DatabaseExists())
            {
                CreateDatabase();
            }
        }

        public void UpdateDbIfNeed()
        {
            RunWithDbSizeCheck(UpdateDbWithoutCheck);
        }

        public override void SubmitChanges(ConflictMode failureMode)
        {
            RunWithDbSizeCheck(() => base.SubmitChanges(failureMode));
        }

        private void UpdateDbWithoutCheck()
        {
            // A database that still has a Sent column, or lacks Expiration or RevisionEntityType,
            // is deleted and recreated, discarding its rows.
            var sentColumnExists = CheckColumnExists<Message>("Sent");
            var newColumnsExist = CheckColumnExists<Message>(nameof(Message.Expiration)) &&
                                  CheckColumnExists<Message>(nameof(Message.RevisionEntityType));

            if (sentColumnExists || !newColumnsExist)
            {
                if (DatabaseExists())
                {
                    DeleteDatabase();
                    CreateDatabase();
                }
            }
        }

        private bool CheckColumnExists<T>(string columnName)
        {
            var sql = "SELECT 1 as IS_EXIST FROM INFORMATION_SCHEMA.COLUMNS " +
                      "WHERE TABLE_NAME = {0} AND COLUMN_NAME = {1}";

            // The table name is the type name ("Message"), matching the Table attribute.
            // ExecuteQuery passes {0} and {1} as parameters, and any returned row means the column
            // exists.
            return ExecuteQuery<int>(sql, typeof(T).Name, columnName).Any();
        }

        private T RunWithDbSizeCheck<T>(Func<T> actionToRun)
        {
            try
            {
                return actionToRun();
            }
            catch (SqlCeException ex)
            {
                ProcessDbSize(ex);
                // Reached only for other SQL CE errors; the too-big case has already thrown
                // DatabaseRecreatedException wrapping this exception.
                throw;
            }
        }

        private void RunWithDbSizeCheck(Action actionToRun)
        {
            try
            {
                actionToRun();
            }
            catch (SqlCeException ex)
            {
                ProcessDbSize(ex);
                throw;
            }
        }

        private void ProcessDbSize(SqlCeException e)
        {
            if (e.NativeError != DbTooBigErrorCode)
            {
                return;
            }

            var message = "The database file is larger than the configured maximum database size. " +
                          "Database will be recreated. Reason: " + e.Message + ".";

            PluginContextEx.Log.Error(message);

            // Recreating the database drops every pending message.
            DeleteDatabase();
            CreateDatabase();
            PluginContextEx.Log.Error("Recreate database completed.");

            throw new DatabaseRecreatedException(message, e);
        }
    }
}

/*
 * Persists one record per delivery in a SQL Server Compact file, holding the last SMS stage sent
 * and the two sums it used. The database is created if absent. Each operation uses a short-lived
 * LINQ to SQL context over the single connection owned by this object. CleanupOldData deletes
 * records whose UTC ModificationTime is older than 30 days.
 */
using System;
using System.Data.Linq;
using System.Data.SqlServerCe;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;

namespace Brarovo.Front.Api.Transport.DeliverySms
{
  using System.Data;

  internal sealed class StateStorage : IDisposable
  {
    private static readonly TimeSpan DataExpiration = TimeSpan.FromDays(30);

    /// <summary>
    /// {0} is replaced by the storage file path.
    /// </summary>
    private const string connectionStringFormat =
      "Persist Security Info = False; Data Source = {0}; File Mode = 'Shared Read'; Max Database Size = 2048; SSCE:Default Lock Timeout=300000; Flush interval = 1";

    private readonly IDbConnection connection;

    public StateStorage(string storagePath)
    {
      if (storagePath == null)
      {
        throw new ArgumentNullException(nameof(storagePath));
      }

      string connectionString = string.Format(connectionStringFormat, storagePath);
      this.connection = new SqlCeConnection(connectionString);
      this.CreateDbIfNeed();
    }

    public NotificationStatus TryGetByDeliveryId(Guid deliveryId)
    {
      using (StateDataContext context = this.GetDataContext())
      {
        // Returns null when no row matches, and SingleOrDefault throws if several rows share the
        // id.
        return context.NotificationStatuses.SingleOrDefault(notification => notification.DeliveryId == deliveryId);
      }
    }

    public void SaveOrUpdate(Guid deliveryId, DeliverySmsSendingEventType deliverySmsSendingEvent, decimal orderTotalSum,
      decimal orderResultSum)
    {
      using (StateDataContext context = this.GetDataContext())
      {
        // Updates the matching row or inserts a new one. ModificationTime is refreshed either way,
        // so deliveries that are still active escape cleanup.
        NotificationStatus existEntity =
          context.NotificationStatuses.SingleOrDefault(entity => entity.DeliveryId == deliveryId);
        if (existEntity != null)
        {
          existEntity.DeliverySmsSendingEvent = deliverySmsSendingEvent;
          existEntity.OrderTotalSum = orderTotalSum;
          existEntity.OrderResultSum = orderResultSum;
          existEntity.ModificationTime = DateTime.UtcNow;
        }
        else
        {
          var newEntity = new NotificationStatus
          {
            DeliveryId = deliveryId,
            DeliverySmsSendingEvent = deliverySmsSendingEvent,
            OrderTotalSum = orderTotalSum,
            OrderResultSum = orderResultSum,
            ModificationTime = DateTime.UtcNow,
          };

          context.NotificationStatuses.InsertOnSubmit(newEntity);
        }

        context.SubmitChanges();
      }
    }

    public void Delete(Guid deliveryId)
    {
      using (StateDataContext context = this.GetDataContext())
      {
        NotificationStatus existEntity =
          context.NotificationStatuses.SingleOrDefault(notification => notification.DeliveryId == deliveryId);
        if (existEntity == null)
        {
          // Deleting an id that has no row does nothing.
          return;
        }

        context.NotificationStatuses.DeleteOnSubmit(existEntity);
        context.SubmitChanges();
      }
    }

    public void CleanupOldData()
    {
      DateTime expirationDate = DateTime.UtcNow.Subtract(DataExpiration);
      using (StateDataContext context = this.GetDataContext())
      {
        // The expired rows are loaded and then deleted; a run on day 40 removes rows last modified
        // before day 10.
        var expiredEntities = context.NotificationStatuses
          .Where(notification => notification.ModificationTime < expirationDate).ToList();

        context.NotificationStatuses.DeleteAllOnSubmit(expiredEntities);
        context.SubmitChanges();
      }
    }

    public void Dispose()
    {
      this.connection.Dispose();
    }

    private StateDataContext GetDataContext()
    {
      // Every context shares this.connection, which this object owns and closes in Dispose.
      return new StateDataContext(this.connection);
    }

    private void CreateDbIfNeed()
    {
      using (StateDataContext context = this.GetDataContext())
      {
        if (!context.DatabaseExists())
        {
          // The schema is created from the mapping of NotificationStatus.
          context.CreateDatabase();
        }
      }
    }

    internal sealed class StateDataContext : DataContext
    {
      public StateDataContext(IDbConnection dbConnection)
        : base(dbConnection)
      {
      }

      public Table<NotificationStatus> NotificationStatuses
      {
        get
        {
          return this.GetTable<NotificationStatus>();
        }
      }
    }
  }
}

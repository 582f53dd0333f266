/*
 * Converts rides between the front API and the transport service. The public Convert builds a
 * SaveRidesRequest from a batch of rides, skipping any ride whose delivery order is not found and
 * carrying the highest revision seen. The per-ride Convert does the mapping and, as a side effect,
 * marks a ride with a missing order as OrderLost. The status Convert maps transport statuses onto
 * API statuses, and LocalizeRideError turns known error codes into localized text.
 */
using System;
using System.Collections.Generic;
using iikoTransport.EmployeesService.Contracts.Front.FromFront;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Localization.Resources;
using Brarovo.Front.Api.Transport.Extensions;
using TransportRideStatus = iikoTransport.EmployeesService.Contracts.Front.ToFront.RideStatus;

namespace Brarovo.Front.Api.Transport.Rides
{
	/// <summary>
	/// Конвертер.
	/// </summary>
	public static class RidesConverter
	{
		/// <summary>
		/// Конвертирует FrontAPI поездки в DTO для транспортного сервиса.
		/// </summary>
		/// <param name="rides">Список поездок.</param>
		/// <param name="startRevision">Начальный номер синхронизации.</param>
		/// <returns>REST запрос для транспорта.</returns>
		/// <exception cref="System.ArgumentNullException">Поездки = <see langword="null"/>.</exception>
		public static SaveRidesRequest Convert(Ride[] rides, long startRevision, bool isDeleted = false)
		{
			if (rides == null)
			{
				throw new ArgumentNullException("rides");
			}

			// The returned revision starts at startRevision and only grows. Example: startRevision
			// 10 with converted rides at revisions 7 and 12 yields 12. With only the revision 7
			// ride, or an empty array, it stays 10.
			long maxRevision = startRevision;
			List<UpdateRideDto> converted = new List<UpdateRideDto>();

			foreach (var ride in rides)
			{
				var dto = Convert(ride, isDeleted);
				// A ride dropped for a missing order adds nothing to the request and does not
				// raise the revision.
				if (dto != null)
				{
					converted.Add(dto);
					if (ride.Revision > maxRevision)
					{
						maxRevision = ride.Revision;
					}
				}
			}

			return new SaveRidesRequest(converted.ToArray(), maxRevision);
		}

		private static UpdateRideDto Convert(Ride ride, bool isDeleted)
		{
			// One lookup per ride; the ride's order id is the only link to the delivery data the
			// DTO needs.
			IDeliveryOrder order = PluginContext.Operations.TryGetDeliveryOrderById(ride.OrderId);
			// удаление заказа не отсылает поездку в transport
			if (order == null)
			{
				PluginContext.Log.Error(string.Format("Order {0} for ride {1} not found; ride will not be send to the cloud.",
													  ride.OrderId, ride.Id));

				// Besides being skipped, the ride's status is changed to OrderLost with the
				// localized ORDER_NOT_FOUND text under the current credentials, so the ride itself
				// records why it was not sent.
				var credentials = PluginContext.Operations.GetCredentials();
				PluginContext.Operations.ChangeRideStatus(ride.Id, RideStatus.OrderLost,
														  "ORDER_NOT_FOUND".LocalizeRideError(), credentials);
				return null;
			}

			// Each DTO covers exactly one order, so the delivery id, order id and number arrays
			// each hold one element. isDeleted comes from the batch call, not from the ride.
			return new UpdateRideDto(
				ride.Id,
				ride.EcsId,
				new[] { order.DeliveryId },
				new[] { order.Id },
				new[] { order.Number },
				isDeleted,
				ride.Revision,
				order.ExpectedDeliverTime);
		}

		/// <summary>
		/// Конвертация статуса (cloud -> Api).
		/// </summary>
		/// <param name="source">Исходный статус.</param>
		/// <returns>Статус в Api.</returns>
		/// <exception cref="ArgumentOutOfRangeException">Неизвестное значение статуса.</exception>
		public static RideStatus Convert(this TransportRideStatus source)
		{
			// Statuses map by name, one to one, except for the three grouped below. Any value not
			// listed throws ArgumentOutOfRangeException rather than falling back to a default
			// status.
			switch (source)
			{
				case TransportRideStatus.ReadyToInvitingCourier:
					return RideStatus.ReadyToInvitingCourier;
				case TransportRideStatus.ProposingCourier:
					return RideStatus.ProposingCourier;
				case TransportRideStatus.NoAvailableCouriers:
					return RideStatus.NoAvailableCouriers;
				case TransportRideStatus.CourierNotAssigned:
					return RideStatus.CourierNotAssigned;
				case TransportRideStatus.RefusedByInvitedCourier:
					return RideStatus.RefusedByInvitedCourier;
				case TransportRideStatus.RefusedByAllInvitedCouriers:
					return RideStatus.RefusedByAllInvitedCouriers;
				case TransportRideStatus.ReadyToPublishing:
					return RideStatus.ReadyToPublishing;
				case TransportRideStatus.PublishingCanceled:
					return RideStatus.PublishingCanceled;
				case TransportRideStatus.PublishedToExternalProvider:
					return RideStatus.PublishedToExternalProvider;
				case TransportRideStatus.AssignedToExternalCourier:
					return RideStatus.AssignedToExternalCourier;
				case TransportRideStatus.ClosedManually:
					return RideStatus.ClosedManually;
				case TransportRideStatus.CancelledByClient:
					return RideStatus.CancelledByClient;
				case TransportRideStatus.CancelledByStore:
					return RideStatus.CancelledByStore;
				case TransportRideStatus.CancelledByCourier:
					return RideStatus.CancelledByCourier;
				case TransportRideStatus.CancelledByOtherReason:
					return RideStatus.CancelledByOtherReason;
				case TransportRideStatus.CancelledBecauseOutdated:
					return RideStatus.CancelledBecauseOutdated;
				case TransportRideStatus.CreatedCourierArrivesOnTime:
					return RideStatus.CreatedCourierArrivesOnTime;
				case TransportRideStatus.CreatedCourierNotCome:
					return RideStatus.CreatedCourierNotCome;
				case TransportRideStatus.CourierHeadingToRestaurant:
					return RideStatus.CourierHeadingToRestaurant;
				case TransportRideStatus.CourierArrivedToRestaurant:
					return RideStatus.CourierArrivedToRestaurant;
				case TransportRideStatus.CourierPickedUpDelivery:
					return RideStatus.CourierPickedUpDelivery;
				case TransportRideStatus.CourierDeliveringToClient:
					return RideStatus.CourierDeliveringToClient;
				case TransportRideStatus.CourierArrivedToClient:
					return RideStatus.CourierArrivedToClient;
				case TransportRideStatus.CourierDeliveredToClient:
					return RideStatus.CourierDeliveredToClient;
				// ClosedAutomatically, CancelledByService and Lost all become ClosedAutomatically,
				// so the mapping cannot be reversed for these three.
				case TransportRideStatus.ClosedAutomatically:
				case TransportRideStatus.CancelledByService:
				case TransportRideStatus.Lost:
					return RideStatus.ClosedAutomatically;
				case TransportRideStatus.WaitingForAutoConfirm:
					return RideStatus.WaitingForAutoConfirm;
				case TransportRideStatus.AutoConfirmTimeoutExpired:
					return RideStatus.AutoConfirmTimeoutExpired;
				case TransportRideStatus.CancelledBeforeAutoConfirm:
					return RideStatus.CancelledBeforeAutoConfirm;
				case TransportRideStatus.ChangedByOperator:
					return RideStatus.ChangedByOperator;
				case TransportRideStatus.OrderLost:
					return RideStatus.OrderLost;
				default:
					throw new ArgumentOutOfRangeException("source", source, null);
			}
		}

		/// <summary>
		/// Matches status details against a fixed set of error codes and returns the localized
		/// resource text. Any other value, including null, is returned as given, so free-form
		/// details pass through unchanged.
		/// </summary>
		public static string LocalizeRideError(this string statusDetails)
		{
			switch (statusDetails)
			{
				case "DUPLICATE":
					return TransportLocalResources.RideErrorDuplicate;
				case "ECS_NOT_FOUND":
					return TransportLocalResources.RideErrorEcsNotFound;
				case "ORGANIZATION_NOT_FOUND":
					return TransportLocalResources.RideErrorOrganizationNotFound;
				case "ORDER_NOT_FOUND":
					return TransportLocalResources.RideErrorOrderNotFound;
				case "INCORRECT_ORDER_STATUS":
					return TransportLocalResources.RideErrorIncorrectOrderStatus;
				case "HTTP_ERROR":
					return TransportLocalResources.RideErrorHttpError;
				case "PRICE_TOO_HIGH":
					return TransportLocalResources.RideErrorPriceTooHigh;
				default:
					return statusDetails;
			}
		}
	}
}

/*
 * HTTP contract, declared through ServiceContract and WebInvoke attributes, for the local UI's
 * direct-queue calls: listing and equipping print drivers, uploading a driver profile, refreshing
 * the service, and listing, reading and manually setting locations. Most routes carry the caller's
 * domain and username as path segments. Each method's HTTP verb and route live in its attribute,
 * so changing a route changes what clients must call.
 */
using System;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Service.WebHostSlim;

namespace ElteLix.SecurePullPrint.Service
{
	[ServiceContract]
	public interface IDirectQueueOperations
	{
		[WebInvoke(Method = "GET", UriTemplate = "PrintDriver/Drivers", AllowAnonymous = true)]
		DriverInfoForLocalUi[] ListPrintDrivers();

		/// <summary>
		/// The equip route passes driver ID, profile ID and network address as path segments, all
		/// received as strings.
		/// </summary>
		[WebInvoke(Method = "PUT", UriTemplate = "PrintDriver/{domain}/{username}/Equip/{driverId}/{profileId}/{networkAddress}", AllowAnonymous = true)]
		OperationStatus EquipPrintDriver(string username, string domain, string driverId, string profileId, string networkAddress);

		/// <summary>
		/// A POST whose route carries driverId, configurationId and profileName; the method
		/// declares no body parameter.
		/// </summary>
		[WebInvoke(Method = "POST", UriTemplate = "PrintDriver/{domain}/{username}/Upload/{driverId}/{configurationId}/{profileName}", AllowAnonymous = true)]
		OperationStatus UploadPrintDriver(string username, string domain, string driverId, string configurationId, string profileName);

		/// <summary>
		/// RefreshService and SetManualLocation are the only operations here without AllowAnonymous
		/// = true.
		/// </summary>
		[WebInvoke(Method = "GET", UriTemplate = "Service/{domain}/{username}/Refresh")]
		void RefreshService(string domain, string username);

		[WebInvoke(Method = "GET", UriTemplate = "Location/{domain}/{username}/All", AllowAnonymous = true)]
		LocationForLocalUi[] ListLocations(string domain, string username);

		[WebInvoke(Method = "GET", UriTemplate = "Location/{domain}/{username}", AllowAnonymous = true)]
		LocationInfoForLocalUi CurrentLocation(string domain, string username);

		[WebInvoke(Method = "PUT", UriTemplate = "Location/{domain}/{username}/SetManual")]
		bool SetManualLocation(string domain, string username, LocationInfoForLocalUi location);

		/// <summary>
		/// Has no user in its route and returns Location[], unlike ListLocations, which returns
		/// LocationForLocalUi[] for a given domain and username.
		/// </summary>
		[WebInvoke(Method = "GET", UriTemplate = "Locations", AllowAnonymous = true)]
		Location[] GetLocations();
	}
}

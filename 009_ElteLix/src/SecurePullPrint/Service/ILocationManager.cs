/*
 * Disposable contract for location state: refreshing, listing locations for the UI, reading the
 * location with a caller-chosen cache expiry in seconds, setting it manually, and a change event.
 */
using System;
using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service
{
    public interface ILocationManager : IDisposable
    {
        void Refresh();

        Location[] ListLocationsForUi();
        LocationInfo GetLocation(int cacheExpiredInSeconds);
        bool SetLocation(LocationInfoForLocalUi locationForUi);

        event EventHandler<LocationChangedEventArgs> LocationChanged;
    }
}

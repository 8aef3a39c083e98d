/*
 * Two interfaces link event sources to components. A component receives event args and returns
 * whether the event should expire it. A broadcaster has enable and pause state, tests objects with
 * Accepts, and adds, removes and checks monitor components.
 */
namespace Pancake.Utility.EventInterop
{
    public interface IEventComponent
    {
        bool NotifyEventShouldExpireComponent(object args);
    }

    public interface IEventComponentBroadcaster
    {
        #region State

        bool Enabled { get; }

        void Enable();

        void Disable();

        void Pause();

        void Unpause();

        #endregion

        #region Component Management

        bool ExistsMonitorComponent();

        bool Accepts(object obj);

        void AddMonitorComponent(object component);

        void RemoveMonitorComponent(object component);

        #endregion
    }
}

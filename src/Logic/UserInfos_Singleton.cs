/*
 * Holds the current user-info event for the whole process behind a lazily created single instance.
 * A private lock guards the stored event, so the setter, the login check and the getter never see
 * a half-updated reference. The getter waits at most one second for that lock and returns null on
 * timeout, so callers cannot tell "not set" from "busy".
 */
using System;
using cti_win.Sources.Datas;

namespace cti_win.Sources.Logic
{
    public class UserInfos_Singleton
    {
        private UserInfosEvent? _userInfosEvent;
        /// <summary>
        /// Lazy with its default thread-safe mode runs the private constructor once, even when
        /// Instance is first read from several threads at once.
        /// </summary>
        private static readonly Lazy<UserInfos_Singleton> _instance = new Lazy<UserInfos_Singleton>(() => new UserInfos_Singleton());

        private readonly object _lock = new object();

        private UserInfos_Singleton()
        {
            _userInfosEvent = null;
        }

        public static UserInfos_Singleton Instance
        {
            get
            {
                return _instance.Value;
            }
        }

        /// <summary>
        /// Null is accepted and clears the stored event, after which IsUserLogged returns false.
        /// </summary>
        public void SetUserInfosEvent(UserInfosEvent? userInfosEvent)
        {
            Logger.Instance.Debug(this, "SetUserInfosEvent...");
            lock (_lock)
            {
                Logger.Instance.Debug(this, "SetUserInfosEvent OK");
                _userInfosEvent = userInfosEvent;
            }
        }

        /// <summary>
        /// True only when an event is stored, its Object is present and that Object reports
        /// Success.
        /// </summary>
        public bool IsUserLogged()
        {
            Logger.Instance.Debug(this, "IsUserLogged...");
            lock (_lock)
            {
                Logger.Instance.Debug(this, "IsUserLogged OK");
                return _userInfosEvent != null && _userInfosEvent.Object != null && _userInfosEvent.Object.Success;
            }
        }

        public UserInfosEvent? GetUserInfosEvent()
        {
            Logger.Instance.Debug(this, "GetUserInfosEvent...");
            bool lockTaken = false;
            try
            {
                TimeSpan waitFor = TimeSpan.FromMilliseconds(1000);
                // Waits up to 1000 ms instead of blocking forever; lockTaken records whether the
                // lock was actually acquired.
                System.Threading.Monitor.TryEnter(_lock, waitFor, ref lockTaken);
                if (lockTaken)
                {
                    Logger.Instance.Debug(this, $"GetUserInfosEvent OK");
                    return _userInfosEvent;
                }
                else
                {
                    Logger.Instance.Debug(this, $"GetUserInfosEvent KO");
                }
            }
            finally
            {
                Logger.Instance.Debug(this, $"GetUserInfosEvent ending...");
                // Exits only when the lock was acquired; calling Monitor.Exit without owning it
                // throws SynchronizationLockException.
                if (lockTaken)
                {
                    System.Threading.Monitor.Exit(_lock);
                }
            }
            // Reached only after a timeout, so a null here may still mean an event is stored.
            return null;
        }
    }
}

/*
 * Keeps at most one FLYINSONOUser per terminal feature type in a lazily created shared instance.
 * Creating a user for a feature type disposes and replaces any user already held there. Lookups
 * return null when no user is held. Removal and clearing dispose users before dropping them, so
 * the manager owns every user it stores.
 */
using System.Collections.Generic;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.FIS.FLYINSONOLogin
{
    class FLYINSONOUserManager
    {
        private readonly Dictionary<TerminalFeatureType, FLYINSONOUser> _userDic =
            new Dictionary<TerminalFeatureType, FLYINSONOUser>();

        private static FLYINSONOUserManager _instance;

        public static FLYINSONOUserManager Instance
        {
            // The instance is created on first access and reused after that.
            get { return _instance ?? (_instance = new FLYINSONOUserManager()); }
        }

        public FLYINSONOUser CreateFLYINSONOUser(string url, string userName, string password,
            LoginSource loginSource, TerminalFeatureType ownerFeatureType, bool isScanLogin)
        {
            var user = new FLYINSONOUser(url, userName, password, loginSource, isScanLogin);

            // The old user is disposed before the new one takes its slot.
            if (_userDic.ContainsKey(ownerFeatureType))
            {
                _userDic[ownerFeatureType].Dispose();
                _userDic[ownerFeatureType] = user;
            }
            else
            {
                _userDic.Add(ownerFeatureType, user);
            }

            return user;
        }


        /// <summary>
        /// Returns null rather than throwing when no user is registered for the feature type.
        /// </summary>
        public FLYINSONOUser GetUser(TerminalFeatureType terminalFeatureType)
        {
            if (_userDic.ContainsKey(terminalFeatureType))
            {
                return _userDic[terminalFeatureType];
            }

            return null;
        }

        public void RemoveUser(TerminalFeatureType terminalFeatureType)
        {
            if (_userDic.ContainsKey(terminalFeatureType))
            {
                _userDic[terminalFeatureType].Dispose();
                _userDic.Remove(terminalFeatureType);
            }
        }

        public void Clear()
        {
            foreach (var user in _userDic)
            {
                user.Value.Dispose();
            }

            _userDic.Clear();
        }
    }
}

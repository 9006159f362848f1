/*
 * Plain holder for one server's entry: server id, a key and value, an activation time and a
 * product type.
 */
using System;

namespace Prirador.CA.WLM.Model
{
    class ServerInfo
    {
        string _serverId;
        string _key;
        string _value;
        DateTime _activateTime;
        PriradorProductTypes _productType;

        internal string ServerId
        {
            get { return _serverId; }
            set { _serverId = value; }
        }

        internal string Key
        {
            get { return _key; }
            set { _key = value; }
        }

        internal string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        /// <summary>
        /// ReportsProvider treats a value later than the current UTC time as an active farm-wide
        /// activation.
        /// </summary>
        internal DateTime ActivateTime
        {
            get { return _activateTime; }
            set { _activateTime = value; }
        }

        internal PriradorProductTypes ProductType
        {
            get { return _productType; }
            set { _productType = value; }
        }
    }
}

/*
 * Sends one text message to a list of phone numbers over SMPP, using the connection types in the
 * Net.Smpp namespace. Callers set the server, credentials, addresses and message through the
 * properties and then call Send, which opens a synchronous connection, binds as a transmitter,
 * submits one message per destination, then unbinds and closes. In every TON and NPI property the
 * value 255 means unset. Send fills in the bind values from the SystemID format. SendSms keeps the
 * values that SetSourceByNumberFormat and SetDestByNumberFormat derive from each address.
 */
using System;
using System.Net;

using Prirador.SharePoint.AlertSendJob.Net.Smpp;
using System.Collections.Generic;

namespace Prirador.SharePoint.AlertSendJob
{
    class SmsSendJobDefinition
    {
        SmppConnection _connection;
        string _serverAddress;
        int _port;
        string _systemId;
        byte _sourceTon;
        byte _sourceNpi;
        string _systemType;
        string _password;
        string _addressRange;
        byte _sourceAddrTon;
        byte _sourceAddrNpi;
        byte _destTon;
        byte _destNpi;
        List<string> _destinationAddresses;
        string _shortMessage;

        /// <summary>
        /// Holds a connection only while Send runs; it is null before and after.
        /// </summary>
        protected SmppConnection Connection
        {
            get { return _connection; }
            set { _connection = value; }
        }
        public string ServerAddress
        {
            get { return _serverAddress; }
            set { _serverAddress = value; }
        }
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }
        public string SystemID
        {
            get { return _systemId; }
            set { _systemId = value; }
        }
        public byte SourceTon
        {
            get { return _sourceTon; }
            set { _sourceTon = value; }
        }
        public byte SourceNpi
        {
            get { return _sourceNpi; }
            set { _sourceNpi = value; }
        }
        public string SystemType
        {
            get { return _systemType; }
            set { _systemType = value; }
        }
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }
        public string AddressRange
        {
            get { return _addressRange; }
            set { _addressRange = value; }
        }
        public byte SourceAddrTon
        {
            get { return _sourceAddrTon; }
            set { _sourceAddrTon = value; }
        }
        public byte SourceAddrNpi
        {
            get { return _sourceAddrNpi; }
            set { _sourceAddrNpi = value; }
        }
        public byte DestTon
        {
            get { return _destTon; }
            set { _destTon = value; }
        }
        public byte DestNpi
        {
            get { return _destNpi; }
            set { _destNpi = value; }
        }
        public List<string> DestinationAddresses
        {
            get { return _destinationAddresses; }
            set { _destinationAddresses = value; }
        }
        public string ShortMessage
        {
            get { return _shortMessage; }
            set { _shortMessage = value; }
        }

        public SmsSendJobDefinition() { }

        /// <summary>
        /// ServerAddress, SystemID, AddressRange, ShortMessage and DestinationAddresses must all be
        /// set beforehand, since a null in any of them throws.
        /// </summary>
        public void Send()
        {
            _connection = new SmppConnection();
            _connection.Mode = SmppConnectionMode.Sync;

            IPHostEntry hostEntry = Dns.GetHostEntry(_serverAddress);
            // Only the first address returned by DNS is used; the others are never tried.
            IPAddress ipAddress = hostEntry.AddressList[0];
            IPEndPoint endPoint = new IPEndPoint(ipAddress, _port);

            _connection.ConnectionSendDataTimeout = 180;

            _connection.ResponseTimeout = 30;

            _connection.EnquireLinkTimeout = 60;

            _connection.Connect(endPoint);

            // For the bind, an unset (255) SourceTon and SourceNpi become 1 and 1 when SystemID
            // begins with "+", otherwise 0 and 1. The new values are stored in the fields, so a
            // later Send on the same object reuses them, and any explicit value other than 255 is
            // left as given.
            if (_systemId.StartsWith("+"))
            {
                if (_sourceTon == 255)
                {
                    _sourceTon = 1;
                }

                if (_sourceNpi == 255)
                {
                    _sourceNpi = 1;
                }
            }
            else
            {
                if (_sourceTon == 255)
                {
                    _sourceTon = 0;
                }

                if (_sourceNpi == 255)
                {
                    _sourceNpi = 1;
                }
            }
            // The bind is executed on the connection before any SubmitSm is sent over it.
            PduItem item = new BindTransmitter(_systemType, _password, string.Empty,
                SmppProtocolVersion.Smpp34, _sourceTon, _sourceNpi, _systemId);

            _connection.ExecuteCommand(item);

            // Each destination is trimmed so the "+" test in SetDestByNumberFormat sees the first
            // real character, e.g. " +123" counts as international. An empty list still connects,
            // binds and unbinds.
            foreach (var destAddress in DestinationAddresses)
            {
                SendSms(destAddress.Trim());
            }

            _connection.Unbind();
            _connection.Close();
            _connection = null;
        }

        /// <summary>
        /// Virtual so a subclass can change how one message is built or sent; the connection is
        /// already bound when it runs.
        /// </summary>
        protected virtual void SendSms(string destAddress)
        {
            SubmitSm subm = new SubmitSm();
            // AddressRange serves as the sender address. Derived TON and NPI are set first and
            // explicit non-255 values then replace them, e.g. "12345" gets NetworkSpecific and
            // Unknown unless SourceAddrTon or SourceAddrNpi is set.
            subm.SourceAddr = _addressRange.Trim();
            SetSourceByNumberFormat(subm);

            if (_sourceAddrTon != 255) subm.SourceAddrTon = _sourceAddrTon;
            if (_sourceAddrNpi != 255) subm.SourceAddrNpi = _sourceAddrNpi;

            subm.DestinationAddr = destAddress;
            SetDestByNumberFormat(subm);

            if (_destTon != 255) subm.DestAddrTon = _destTon;
            if (_destNpi != 255) subm.DestAddrNpi = _destNpi;

            subm.DataCoding = 4;
            subm.EsmClass = 0;
            subm.RegisteredDelivery = 0;

            var message = _shortMessage;
            // Messages longer than 140 characters are cut to their first 140 characters before
            // being encoded with Encoding.Default; a null ShortMessage throws here.
            if (message.Length > 140)
                message = message.Substring(0, 140);
            subm.ShortMessage = System.Text.Encoding.Default.GetBytes(message);

            _connection.ExecuteCommand(subm);
        }

        #region TON \ NPI Helpers

        /// <summary>
        /// The "+" sign indicates that the number is in international format preceded by country code,
        /// so TON is set to International and NPI to ISDN.
        /// Without the leading "+", TON is set to Unknown and NPI to ISDN.
        /// </summary>
        /// <param name="subsm"></param>
        public static void SetDestByNumberFormat(SubmitSm subsm)
        {
            if (subsm == null) throw new ArgumentNullException("subsm");

            // A null DestinationAddr throws here instead of falling back to Unknown.
            if (subsm.DestinationAddr.StartsWith("+"))
            {
                // International number
                subsm.DestAddrTon = (byte)TypeOfNumber.International;
                subsm.DestAddrNpi = (byte)NumericPlanIndicator.Isdn;
            }
            else
            {
                subsm.DestAddrTon = (byte)TypeOfNumber.Unknown;
                subsm.DestAddrNpi = (byte)NumericPlanIndicator.Isdn;
            }
        }

        /// <summary>
        /// An empty source address sets TON and NPI to Unknown.
        /// If the address contains symbols other than digits and "+", TON is set to Alphanumeric and NPI to Unknown.
        /// The "+" sign indicates that the phone number is in international format preceded by the country code,
        /// so TON is set to International and NPI to ISDN.
        /// Otherwise:
        /// 1.	If the number has 5 digits or fewer (a short code), TON is set to NetworkSpecific and NPI to Unknown.
        /// 2.	In other cases (a landline number), TON is set to Unknown and NPI to ISDN.
        /// </summary>
        /// <param name="subsm"></param>
        public static void SetSourceByNumberFormat(SubmitSm subsm)
        {
            if (subsm == null) throw new ArgumentNullException("subsm");

            if (string.IsNullOrEmpty(subsm.SourceAddr))
            {
                subsm.SourceAddrTon = (byte)TypeOfNumber.Unknown;
                subsm.SourceAddrNpi = (byte)NumericPlanIndicator.Unknown;
            }
            else if (System.Text.RegularExpressions.Regex.IsMatch(subsm.SourceAddr, @"[^0-9+]+"))
            {
                // alpnanumeric
                subsm.SourceAddrTon = (byte)TypeOfNumber.Alphanumeric;
                // The pattern matches any character other than a digit or "+", wherever it occurs,
                // so "+12a" is alphanumeric while "1+2" counts as digits and falls through to the
                // checks below.
                subsm.SourceAddrNpi = (byte)NumericPlanIndicator.Unknown;
            }
            else if (subsm.SourceAddr.StartsWith("+") == true)
            {
                // International number
                subsm.SourceAddrTon = (byte)TypeOfNumber.International;
                // The "+" check comes before the length test, so "+1234" is international even
                // though it has five characters.
                subsm.SourceAddrNpi = (byte)NumericPlanIndicator.Isdn;
            }
            else
            {
                // Length counts every character: "12345" is a short code, while "123456" falls to
                // the landline case.
                if (subsm.SourceAddr.Length <= 5)
                {
                    // short code
                    subsm.SourceAddrTon = (byte)TypeOfNumber.NetworkSpecific;
                    subsm.SourceAddrNpi = (byte)NumericPlanIndicator.Unknown;
                }
                else
                {
                    // landline
                    subsm.SourceAddrTon = (byte)TypeOfNumber.Unknown;
                    subsm.SourceAddrNpi = (byte)NumericPlanIndicator.Isdn;
                }
            }
        }

        #endregion

    }
}

/*
 * Describes one SMPP command: its name, SmppCommandId, the SmppConnectionState it needs, whether
 * it expects a response, and an ordered list of parameter descriptions. Every constructor chains
 * into the five-argument one, which defaults the name to the id's enum name and the response flag
 * to true. The header, mandatory and optional views all come from that one parameter list, so its
 * order decides what each view contains.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Smpp
{
    public class SmppCommandInfo
    {
        public SmppCommandInfo(SmppCommandId id, SmppConnectionState requiredSmppConnectionState, params SmppParameterInfo[] parameterInfos)
            : this(id.ToString(), id, requiredSmppConnectionState, parameterInfos)
        {
        }

        public SmppCommandInfo( string name, SmppCommandId id, SmppConnectionState requiredSmppConnectionState, params SmppParameterInfo[] parameterInfos)
            : this(name, id, requiredSmppConnectionState, true, parameterInfos)
        {
        }

        public SmppCommandInfo(SmppCommandId id, SmppConnectionState requiredSmppConnectionState, bool HasResponse, params SmppParameterInfo[] parameterInfos)
            : this(id.ToString(), id, requiredSmppConnectionState, HasResponse, parameterInfos)
        {
        }

        public SmppCommandInfo(string name, SmppCommandId id, SmppConnectionState requiredSmppConnectionState, bool HasResponse, params SmppParameterInfo[] parameterInfos)
        {
            this._name = name;   
            this._id = id;
            // The params array is wrapped once here, and every derived view below reads from this
            // collection.
            this._parameterInfos = new SmppParameterInfoCollection( parameterInfos );
            this._requiredSmppConnectionState = requiredSmppConnectionState;
            this._hasResponse = HasResponse;
        }

        public string Name
        {
            get { return _name; }
        }
        
        public SmppCommandId Id
        {
            get { return _id; }
        }

        public SmppParameterInfoCollection ParameterInfos
        {
            get { return _parameterInfos; }
        }

        /// <summary>
        /// Takes the first four entries of the parameter list as the header, so every description
        /// must begin with its four header parameters in order. A new collection is built on each
        /// access.
        /// </summary>
        public SmppParameterInfoCollection HeaderParameterInfos
        {
            get 
            { 
                SmppParameterInfo[] infos = new SmppParameterInfo[4];
                infos[0] = _parameterInfos[0];
                infos[1] = _parameterInfos[1];
                infos[2] = _parameterInfos[2];
                infos[3] = _parameterInfos[3];
                return new SmppParameterInfoCollection(infos);
            }
        }

        public SmppParameterInfoCollection OptionalParameterInfos
        {
            get
            {
                // Filters the list on first access, caches the result, and keeps the original
                // order; entries that are not Optional are left out.
                if (_optionalParameterInfos == null)
                {
                    _optionalParameterInfos = new SmppParameterInfoCollection();
                    foreach (SmppParameterInfo paramInfo in ParameterInfos)
                    {
                        if (paramInfo.Type == SmppParameterType.Optional)
                        {
                            _optionalParameterInfos.AddInternal(paramInfo);
                        }
                    }
                }
                return _optionalParameterInfos;
            }
        }

        public SmppParameterInfoCollection MandatoryParameterInfos
        {
            get
            {
                // Built and cached in the same way as the optional view but keeps only Mandatory
                // entries. Since each entry has a single Type, it appears in at most one of the
                // two views.
                if (_mandatoryParameterInfos == null)
                {
                    _mandatoryParameterInfos = new SmppParameterInfoCollection();
                    foreach (SmppParameterInfo paramInfo in ParameterInfos)
                    {
                        if (paramInfo.Type == SmppParameterType.Mandatory)
                        {
                            _mandatoryParameterInfos.AddInternal(paramInfo);
                        }
                    }
                }
                return _mandatoryParameterInfos;
            }
        }

        public SmppConnectionState RequiredSmppConnectionState
        {
            get { return _requiredSmppConnectionState;  }
        }

        public bool HasResponse
        {
            get { return _hasResponse; }
        }

        #region = Private members =

        private string _name = String.Empty;
        private SmppCommandId _id;
        private SmppParameterInfoCollection _parameterInfos;
        private SmppParameterInfoCollection _mandatoryParameterInfos;
        private SmppParameterInfoCollection _optionalParameterInfos;
        private SmppConnectionState _requiredSmppConnectionState;
        /// <summary>
        /// Every constructor overwrites this default, since all of them chain into the one that
        /// assigns it.
        /// </summary>
        private bool _hasResponse = true;
        #endregion
    }
}

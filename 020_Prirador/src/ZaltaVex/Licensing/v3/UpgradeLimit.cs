/*
 * Implements a limit that requires an upgrade serial number, which is kept in a SerialNumberInfo
 * whose Changed events are passed on through _Propagate. Validate takes one of two paths. If a
 * serial is being registered, none is stored, or the stored one is marked external, it searches
 * the license's serial numbers and then the serial numbers bundled for the assembly. Otherwise it
 * checks the stored serial. Every check goes through the virtual CheckSerialNumber, which by
 * default decrypts the serial through the context and checks its seed. Serialization writes two
 * attributes and delegates the SerialNumber child element to SerialNumberInfo.
 */
using System;
using System.Xml;

using ZaltaVex.Licensing.v3;

namespace ZaltaVex.Licensing.v3
{
///  <summary>
///  Requires a valid upgrade serial number.
///  </summary>
///  <seealso cref="Limit" />
[Serializable()]internal class UpgradeLimit : Limit
    {
    ///  <summary>
    ///  Creates a empty UpgradeLimit object.
    ///  </summary>
    public UpgradeLimit()
    {
	// The handler is attached once here, so every change SerialNumberInfo reports is passed on
	// from this limit as well.
	_serialNumberInfo = new SerialNumberInfo(null);
	((IChange)_serialNumberInfo).Changed += new ChangeEventHandler(_UpgradeInfo_Changed);
    }
    private SerialNumberInfo _serialNumberInfo;
    
    private void _UpgradeInfo_Changed(object sender, ChangeEventArgs e)
    {
	    _Propagate(e);
	}
       
    ///  <summary>
    ///  A human-readable description of this limit.
    ///  </summary>
    public override string Description
      {
      get { return LicenseMessages.GetString("M_UpgradeLimitDescription"); }
      }
  

    ///  <summary>
    ///  The tag used to identify this limit in the XML license file.
    ///  </summary>
    public override string Name
      {
      get { return "Upgrade"; }
      }

    ///  <summary>
    ///  A text mask used to validate a serial number.
    ///  </summary>
    ///  <value>A string specifying the serial number mask.</value>
    public string SerialNumberMask
      {
      get { return _serialNumberMask; }
      set { _ACheckSealed(); if (_serialNumberMask != value) { _serialNumberMask = value; _NotifyChanged("SerialNumberMask"); } }
      }
    private string _serialNumberMask;


    ///  <summary>
    ///  The serial number to use for this limit.
    ///  </summary>
    public string SerialNumber
      {
      // Reads and writes go straight to the SerialNumberInfo without this class's _ACheckSealed
      // call.
      get { return _serialNumberInfo.SerialNumber; }
      set { _serialNumberInfo.SerialNumber = value; }
      }

    ///  <summary>
    ///  Contains the serial number and object used to check it's validity.
    ///  </summary>
    ///  <seealso cref="SerialNumberInfo" />
    public SerialNumberInfo SerialNumberInfo
      {
      get { return this._serialNumberInfo; }
      }
      
    public bool OriginalUsedExtensions
      {
      get { return _originalUsedExtensions; }
      set { _ACheckSealed(); if (_originalUsedExtensions != value) { _originalUsedExtensions = value; _NotifyChanged("OriginalUsedExtensions"); } }
      }
    private bool _originalUsedExtensions;


    ///  <summary>
    ///  Returns the prefix of the serial number.
    ///  </summary>
    public override string SummaryText
      {
      // The summary shows the serial's Prefix as held by SerialNumberInfo.
      get { return this.SerialNumberInfo.Prefix; }
      }

    public override ValidationResult Validate(LicenseValidationContext context)
    {
    	// If we're updating or have no stored serial number, look for an applicable one
    	if (context.License.RegisteringSerialNumber || _serialNumberInfo.SerialNumber == null || _serialNumberInfo.SerialExternal)
            {
    	    string prefix = FindSerialNumber(context);
            bool found = prefix != null;
            if (prefix == null && CheckSerialNumber(context, null) == ValidationResult.Valid)
                prefix = null;
            
            // A null or empty result returns a low-severity error; the message code depends on
            // whether a serial is being registered.
            if (prefix == null || prefix.Length == 0) return context.MakeResultWithSeverity(context.License.RegisteringSerialNumber ? "E_RequestingNewSerialNumber" : "E_MissingSerialNumberUpgrade", this, null, ErrorSeverity.Low);
    	    // When a new serial is adopted it is marked external, because found is true here. As a
    	    // result, later validations go back into the search branch.
    	    if (_serialNumberInfo.SerialNumber != prefix)
                {
                _serialNumberInfo.SerialNumber = prefix;
                _serialNumberInfo.SerialExternal = found;
    	    }
    	}
    	else
            {
    	    if (_serialNumberInfo.SerialNumber == null && !context.License.PurchaseInProgress)
                {
    	        string snumber = null;
    	        if (CheckSerialNumber(context, snumber) == ValidationResult.Valid)
                    _serialNumberInfo.SerialNumber = snumber;
    	        }

    	    if (this._serialNumberInfo.SerialNumber == null) return context.MakeResultWithSeverity("E_MissingSerialNumberUpgrade", this, null, ErrorSeverity.Low);
        
            // Check the format
            var formatResult = CheckSerialNumber(context, _serialNumberInfo.SerialNumber);
            if (formatResult != ValidationResult.Valid) return formatResult;
            }

        return base.Validate(context);
        }
      
      
    private ValidationResult _SerialNumberValid(LicenseValidationContext context, string snString)
        {
        byte[] plain;
        
        // The out parameter writes the decoded seed into _serialNumberInfo._seed on every call.
        // This includes calls for candidates that FindSerialNumber or IsValidSerialNumber check
        // but do not adopt.
        if (!context.VerifyEncryptedData(snString, _serialNumberInfo, out _serialNumberInfo._seed, out plain)) return context.MakeResult("E_InvalidSerialNumber", this, snString);
        // The seed must lie within MinSeed..MaxSeed and on the Step grid starting at MinSeed. For
        // example, with MinSeed 100, MaxSeed 200 and Step 10, seed 130 passes ((130-100)%10 = 0),
        // while 135 and 210 fail.
        if (_serialNumberInfo._seed < _serialNumberInfo.MinSeed || _serialNumberInfo._seed > _serialNumberInfo.MaxSeed || (_serialNumberInfo._seed - _serialNumberInfo.MinSeed) % _serialNumberInfo.Step != 0) return context.MakeResult("E_InvalidSerialNumber", this, snString);

        return ValidationResult.Valid;
        }
    
    
    /// <summary>
    /// This is the single validation hook used by Validate, FindSerialNumber, ApplySerialNumber and
    /// IsValidSerialNumber; overriding it changes all of them.
    /// </summary>
    protected virtual ValidationResult CheckSerialNumber(LicenseValidationContext context, string snstring)
        {
        return this._SerialNumberValid(context, snstring);
        }
      
    public string FindSerialNumber(LicenseValidationContext context)
        {
        string snString = null;
        
        var serialNumbers = context.License.SerialNumbers;
        if (serialNumbers != null)
            foreach (var number in serialNumbers)
                {
                // Null entries are skipped. The currently stored serial is also skipped unless it
                // is marked external, and the first candidate that passes CheckSerialNumber wins.
                if (number != null && (_serialNumberInfo.SerialExternal || number != _serialNumberInfo.SerialNumber))
                    if (CheckSerialNumber(context, number) == ValidationResult.Valid)
                        {
                        snString = number;
                        break;
                        }
                }

        if (snString == null)
            {
            // Bundled serials are looked up by the simple name of the context assembly and are
            // tried only when no license serial passed.
            serialNumbers = Application.BundledSerialNumbers(context.Context.Assembly.GetName().Name);
            if (serialNumbers != null)
                foreach (var number in serialNumbers)
                    if (number != null && (_serialNumberInfo.SerialExternal || number != _serialNumberInfo.SerialNumber))
                        {
                        if (CheckSerialNumber(context, number) == ValidationResult.Valid)
                            {
                            snString = number;
                            break;
                            }
                        }
            }
      
        // Returns null when neither list yields a valid serial.
        return snString;
        }
  
    /// <summary>
    /// The serial is stored only if it is valid; SerialExternal is left unchanged.
    /// </summary>
    public bool ApplySerialNumber(LicenseValidationContext context, string serialNumber)
        {
        if (CheckSerialNumber(context, serialNumber) == ValidationResult.Valid)
            {
            _serialNumberInfo.SerialNumber = serialNumber;
            return true;
            }
        return false;
        }
  
    public bool IsValidSerialNumber(LicenseValidationContext context, string serialNumber)
        {
        // Runs the same check without storing the serial, though _seed is still updated.
        return CheckSerialNumber(context, serialNumber) == ValidationResult.Valid;
        }


    ///  <summary>
    ///  Deserializes this component's state from an XML stream.
    ///  </summary>
    ///  <param name="reader">The reader that extracts the XML information to restore the component's state.</param>
    ///  <returns><see langword="true" /> if the component can be successfully deserialized; otherwise <see langword="false" />.</returns>
    ///  <seealso cref="SerialNumberInfo" />
    protected override bool ReadSettings(XmlReader reader)
    {
        // Resetting first means a missing SerialNumber child leaves the info cleared rather than
        // keeping earlier state.
        _serialNumberInfo.Reset();

        _serialNumberMask = reader.GetAttribute("mask");
        _originalUsedExtensions = reader.GetAttribute("originalUsedExtensions") == "true";

        if (reader.IsEmptyElement)
        {
            reader.Read();
            
            return true;
        }
        
        // Read in the child elements
        reader.Read();
        while (!reader.EOF)
        {
            if ( reader.IsStartElement() )
            {
                if ( reader.Name == "SerialNumber" )
                {
                    // The loop continues without reading further, so _DeserializeInternal must
                    // move the reader past the SerialNumber element.
                    if ( !_serialNumberInfo._DeserializeInternal(reader)) return false;
                }
                else
                    reader.Skip();
                continue;
            }
            
            // The first node that is not a start element, normally this element's end tag, is
            // consumed and ends the loop.
            reader.Read();
            break;
        }
        
        return true;
    }
    
    protected override bool WriteSettings(XmlWriter requestWriter, LicenseSerializationContext context)
    {
        // mask is written only when set, and originalUsedExtensions only when true, matching the
        // null and false defaults ReadSettings uses when they are missing.
        if (_serialNumberMask != null) requestWriter.WriteAttributeString("mask", this._serialNumberMask);
        if (this._originalUsedExtensions) requestWriter.WriteAttributeString("originalUsedExtensions", "true");
        // The serial data is written after the attributes, because an XmlWriter accepts attributes
        // only before the element's content.
        this._serialNumberInfo._SerializeInternal(requestWriter, context);
        return true;
    }


}    
   

}

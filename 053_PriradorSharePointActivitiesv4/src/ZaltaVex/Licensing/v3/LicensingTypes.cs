/*
 * Declares the enums and the delegate used in license validation: sound choices, time and use
 * limit kinds, a three-state flag, validation outcomes and signature check results.
 */
namespace ZaltaVex.Licensing.v3 {
    /// <summary>
    /// From SystemAsterisk on, each value is a distinct power of two, so each one has its own bit.
    /// </summary>
    internal enum SoundEvent {
        
        NotSet = 0,
        
        NoSound = 1,
        
        SystemAsterisk = 2,
        
        SystemExclamation = 4,
        
        SystemExit = 8,
        
        SystemHand = 16,
        
        SystemNotification = 32,
        
        SystemQuestion = 64,
        
        SystemStart = 128,
        
        SystemDefault = 256,
    }
    
    internal enum TimeLimitType {
        
        AtATime = 0,
        
        Cumulative = 1,
        
        FromFirstUse = 2,
        
        SpecificDate = 3,
    }
    
    /// <summary>
    /// Default is 2, which keeps No at 0 and Yes at 1, the same values as false and true converted
    /// to an integer.
    /// </summary>
    internal enum TriBoolValue {
        
        Default = 2,
        
        Yes = 1,
        
        No = 0,
    }
    
    internal enum UseLimitType {
        
        AtATime = 0,
        
        Cumulative = 1,
    }
    
    internal delegate void ValidationHelpEventHandler(object sender, ValidationHelpEventArgs e);
    
    internal enum ValidationResult {
        
        Invalid = 0,
        
        Canceled = 1,
        
        Retry = 2,
        
        Valid = 4,
    }
    
    internal enum VerifySignatureResult {
        
        Invalid = 0,
        
        DifferentKeys = 1,
        
        Valid = 2,
    }
}

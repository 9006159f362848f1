/*
 * Form outcomes; DontReshowPanel is 524288, far above the sequential results 0 to 6.
 */
namespace ZaltaVex.Licensing.v3 {
	internal enum FormResult { 
    Unknown, 
    Success, 
    Failure, 
    Incomplete, 
    NotShown, 
    Retry, 
    Closed, 
    DontReshowPanel = 524288,
	}
}

/*
 * Event handler delegate that takes a sender and CollectionEventArgs.
 */
namespace ZaltaVex.Licensing.v3
{
	internal delegate void CollectionEventHandler(object sender, CollectionEventArgs e);
}

/*
 * Contract for an object that raises change events and can be frozen with MakeReadOnly.
 */
namespace ZaltaVex.Licensing.v3 {
  internal interface IChange {
    event ChangeEventHandler Changed;
    void MakeReadOnly();
  }
}

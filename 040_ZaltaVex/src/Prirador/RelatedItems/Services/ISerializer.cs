/*
 * Generic contract that turns a value into a string and back.
 */
namespace Prirador.RelatedItems.Services {
  interface ISerializer {
    string Serialize<T>(T source);

    T Deserialize<T>(string source);
  }
}

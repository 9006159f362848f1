// The product reads its own file version (the XAP URL carries it); the shipped assembly had one.
[assembly: System.Reflection.AssemblyFileVersion("1.0.0.0")]

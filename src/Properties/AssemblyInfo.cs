using System.Reflection;
using System.Runtime.CompilerServices;

// General information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyTitle("Cyreza Communicator")]
[assembly: AssemblyVersion("1.0.0.0")]

// The start program and the tests reach the stand-ins' internal members, as the game's own code does.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Example")]
[assembly: InternalsVisibleTo("Tests")]

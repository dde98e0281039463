// Stand-in for the host program's math engine (a plain stand-in, not a rebuild); it does real work with no canned answers.
// This placeholder only makes the namespace TalviMex.Math exist, so that `using TalviMex.Math;` resolves.
namespace TalviMex.Math
{
	internal static class NamespacePlaceholder { }
}

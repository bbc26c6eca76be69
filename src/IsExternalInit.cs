namespace System.Runtime.CompilerServices;

// Records need this type, which net48 lacks.
internal static class IsExternalInit;

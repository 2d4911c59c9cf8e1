namespace System.Runtime.CompilerServices;

/// <summary>
/// net48 没有这个类型；record 的 init 访问器要用到它。
/// </summary>
internal static class IsExternalInit
{
}

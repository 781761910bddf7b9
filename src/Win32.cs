/// <summary>
/// S_FALSE HRESULT, used when task counters are read before the task ends.
/// </summary>
static class Win32
{
    public const int S_FALSE = 1;
}

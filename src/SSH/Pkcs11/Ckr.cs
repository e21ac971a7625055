namespace ReSI.SSH.Pkcs11
{
    /// <summary>
    /// PKCS#11 return values (CK_RV) with their standard numbers. Only the values the wrapper acts
    /// on, and a wrong PIN, are named; any other value still passes through as a number.
    /// </summary>
    public enum Ckr : uint
    {
        OK = 0x00000000,
        NO_EVENT = 0x00000008,
        ATTRIBUTE_SENSITIVE = 0x00000011,
        FUNCTION_NOT_SUPPORTED = 0x00000054,
        PIN_INCORRECT = 0x000000A0,
        USER_ALREADY_LOGGED_IN = 0x00000100,
        USER_NOT_LOGGED_IN = 0x00000101,
        CRYPTOKI_ALREADY_INITIALIZED = 0x00000191
    }
}

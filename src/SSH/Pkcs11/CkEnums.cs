namespace ReSI.SSH.Pkcs11
{
    /// <summary>
    /// Attribute types (CKA_), with their standard PKCS#11 values.
    /// </summary>
    public enum Cka : uint
    {
        Class = 0x00000000,
        Label = 0x00000003,
        Value = 0x00000011,
        Id = 0x00000102,
        Sign = 0x00000108,
        Modulus = 0x00000120,
        PublicExponent = 0x00000122
    }

    /// <summary>
    /// Object classes (CKO_), the value of a CKA_CLASS attribute.
    /// </summary>
    public enum Cko : uint
    {
        Certificate = 0x00000001,
        PublicKey = 0x00000002,
        PrivateKey = 0x00000003
    }

    /// <summary>
    /// User types (CKU_) for C_Login.
    /// </summary>
    public enum Cku : uint
    {
        User = 0x00000001
    }

    /// <summary>
    /// Mechanism types (CKM_); RsaPkcs is raw RSA with PKCS#1 v1.5 padding, the caller supplies
    /// the DigestInfo.
    /// </summary>
    public enum Ckm : uint
    {
        RsaPkcs = 0x00000001
    }

    /// <summary>
    /// Bits of CK_SLOT_INFO.flags.
    /// </summary>
    public enum SlotInfoFlags : uint
    {
        TOKEN_PRESENT = 0x00000001
    }
}

namespace Obrotro.Fma.Sdk.InterServiceManager
{
  using System;
  using System.Linq;
  using System.Security.Cryptography;
  using System.Security.Principal;
  using System.Text;

  /// <summary>
  ///   Helper class to generate virtual Sid for claims based Auth.
  /// </summary>
  public static class ObrotroCloudAuthHelper
  {
    /// <summary>
    ///   Prefix used for ClaimAuth generated virtual SIDs.
    /// </summary>
    private const string AccountSidPrefix = "S-1-255";

    /// <summary>
    ///   Converts a String to a Virtual Sid. Primarily used to convert an IdentityClaim into a
    ///   virtual SID.
    /// </summary>
    /// <param name="str">
    ///   A string to convert into a virtualSid.
    /// </param>
    /// <returns>
    ///   A Virtual Sid as a SecurityIdentifier object.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    ///   If a null/empty string is passed to the function
    /// </exception>
    public static SecurityIdentifier StringToVirtualSid(string str)
    {
      // Empty strings are rejected too, and they are reported as ArgumentNullException.
      if (string.IsNullOrEmpty(str))
      {
        throw new ArgumentNullException("str");
      }

      byte[] sha256Buffer;

      using (var sha256 = new SHA256CryptoServiceProvider())
      {
        sha256Buffer = sha256.ComputeHash(Encoding.UTF8.GetBytes(str));
      }

      // The 32-byte SHA-256 digest is split into eight 4-byte sub-authorities read as big-endian.
      // For example, bytes 00 00 01 00 give 256, and the result has the form
      // S-1-255-a-b-c-d-e-f-g-h.
      var data = new byte[sizeof(uint)];
      var virtualSidStringBuilder = new StringBuilder();
      virtualSidStringBuilder.Append(AccountSidPrefix);
      for (var hashIndex = 0; hashIndex < 32; hashIndex += sizeof(uint))
      {
        Buffer.BlockCopy(sha256Buffer, hashIndex, data, 0, sizeof(uint));
        // Reverses the bytes on little-endian hosts, so the same input string gives the same SID
        // on any architecture.
        if (BitConverter.IsLittleEndian) data = data.Reverse().ToArray();
        var section = BitConverter.ToUInt32(data, 0);
        virtualSidStringBuilder.Append("-");
        virtualSidStringBuilder.Append(section);
      }

      return new SecurityIdentifier(virtualSidStringBuilder.ToString());
    }
  }
}

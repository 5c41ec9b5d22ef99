/*
 * Manages a trial period and product registration, keeping three encrypted registry values: the
 * trial end date, the last start date and the product key. InitTrialPeriod records the end date
 * and the last start. WithinTrialPeriod rejects a last start later than now or an end date that
 * has passed, and advances the last start only on success. Product keys are accepted when their
 * hex form decrypts, with the built-in ElGamal private key, to text that parses as an integer.
 */
using System;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;

namespace Licensing
{
  public class LicenseValidator
  {
    /// <summary>
    /// These registry value names are used only as slots for the end date, last start and product
    /// key respectively, whatever the names suggest.
    /// </summary>
    private static readonly string endDateKey = "ProxySettings";
    private static readonly string lastStartKey = "SoundSettings";
    private CryptedRegistry creg;
    private static readonly string productKey = "UserSettings";

    /// <summary>
    /// Parsed once at type initialization from a hex-encoded PKCS#8 structure; ValidateKey uses it
    /// only for decryption.
    /// </summary>
    static readonly AsymmetricKeyParameter pv = PrivateKeyFactory.CreateKey(Hex.Decode(
      "30819a020100305006062b0e070201013046024100b0bbb4d2d5b3472fd8ff052ab900c716f4c93f3b38d5be8b7a59149a44335736a14e19045f732107155e5f0851dc456e49a7be8fd7e9f2daf7381f8b8cfaaaff020102044302410083d75e2f5e0d4f8d05ec6c2abe4e902186ea010e43217171c875d99d667fcf7ee903a4d38a7dac68b8f316b9829cd523827d1f9b3296509f0253285631be0e64"));

    public LicenseValidator(string appName, string password)
    {
      creg = new CryptedRegistry(appName, password);
    }

    /// <summary>
    /// Returns true when the last-start value is absent or not a parseable date. TryParse always
    /// overwrites dt, so its initial value has no effect.
    /// </summary>
    public bool FirstStart()
    {
      DateTime dt = DateTime.Today;
      string lstart = creg.GetHKCUValue(lastStartKey);
      if (!DateTime.TryParse(lstart, out dt))
        return true;
      return false;
    }

    /// <summary>
    /// ndays may be fractional. The sum is cut to midnight, so starting at 15:00 with ndays 30
    /// yields midnight of the 30th day ahead, and the trial ends at the start of that day.
    /// </summary>
    public void InitTrialPeriod(double ndays)
    {
      DateTime end = DateTime.Now;
      end = end.AddDays(ndays);
      DateTime date = end.Date;
      creg.SetHKCUValue(endDateKey, date.ToString());
      UpdateLastStart();
    }


    /// <summary>
    /// Any exception gives false, including DateTime.Parse(null) when a value is missing.
    /// </summary>
    public bool WithinTrialPeriod()
    {
      try
      {
        var trialEnd = DateTime.Parse(creg.GetHKCUValue(endDateKey));
        var lastStart = DateTime.Parse(creg.GetHKCUValue(lastStartKey));
        // The last start is stored as a midnight date, so a restart on the same day passes, while
        // a last start later than now fails.
        if (lastStart.CompareTo(DateTime.Now) > 0)
          return false;
        if (trialEnd.CompareTo(DateTime.Now) <= 0)
          return false;
        UpdateLastStart();
        return true;
      }
      catch (Exception )
      {
        return false;
      }
    }

    /// <summary>
    /// Returns -1 without a stored end date, and 0 once the end date is today or past. Otherwise it
    /// returns whole days: an end three days after today gives 3. Both dates are midnights, so Days
    /// is exact.
    /// </summary>
    public int DaysToTrialEnd()
    {
      DateTime trialEnd = DateTime.Today, today;
      if (!DateTime.TryParse(creg.GetHKCUValue(endDateKey), out trialEnd))
        return -1;
      today = DateTime.Now.Date;
      if (trialEnd <= today)
        return 0;
      return (trialEnd - today).Days;
    }

    private void UpdateLastStart()
    {
      creg.SetHKCUValue(lastStartKey, DateTime.Now.Date.ToString());
    }

    private bool ValidateKey(string key) 
    {
      try
      {
        var resultBytes = Hex.Decode(key);
        ElGamalEngine eng = new ElGamalEngine();
        // false selects decryption; the engine needs only the private key for this.
        eng.Init(false, pv);
        var decBytes = eng.ProcessBlock(resultBytes, 0, resultBytes.Length);
        var decStr = Encoding.UTF8.GetString(decBytes);
        int nport = 0;
        // Any UTF-8 text that parses as an Int32 is accepted; the parsed number itself is not
        // checked.
        if (!int.TryParse(decStr, out nport))
          return false;

      }
      catch (Exception )
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// The stored key is validated again on each call rather than trusted because it is present.
    /// </summary>
    public bool ProductRegistered()
    {
      var key = creg.GetHKCUValue(productKey);
      if (key == null)
        return false;
      return ValidateKey(key);
    }

    public bool RegisterProduct(string key)
    {
      if (!ValidateKey(key))
        return false;
      // Only keys that pass validation are written, so ProductRegistered never sees a key that
      // RegisterProduct rejected.
      creg.SetHKCUValue(productKey, key);
      return true;
    }

    static void Fail(String message)
    {
      throw new Exception(message);
    }

    /// <summary>
    /// Generates small 64-bit ElGamal parameters with certainty 10, round-trips "123456" through
    /// encryption and decryption, and hex-encodes both keys. It pauses at a debugger break and
    /// throws if the decrypted bytes differ from the input.
    /// </summary>
    public static void Test()
    {
      ElGamalParametersGenerator elGamalParametersGenerator = new ElGamalParametersGenerator();
      elGamalParametersGenerator.Init(64, 10, new SecureRandom());
      ElGamalParameters egp = elGamalParametersGenerator.GenerateParameters();

      if (egp.L != 0)
      {
        Fail("ElGamalParametersGenerator failed to set L to 0 in generated ElGamalParameters");
      }

      ElGamalKeyGenerationParameters p =
        new ElGamalKeyGenerationParameters(new SecureRandom(), egp);

      ElGamalKeyPairGenerator kpg = new ElGamalKeyPairGenerator();

      kpg.Init(p);

      AsymmetricCipherKeyPair keyPair = kpg.GenerateKeyPair();

      ElGamalPublicKeyParameters pub = (ElGamalPublicKeyParameters)keyPair.Public;
      ElGamalPrivateKeyParameters priv = (ElGamalPrivateKeyParameters)keyPair.Private;

      ElGamalEngine engine = new ElGamalEngine();

      engine.Init(true, new ParametersWithRandom(pub, new SecureRandom()));

      byte[] out1 = Encoding.UTF8.GetBytes("123456");     

      byte[] res = engine.ProcessBlock(out1, 0, out1.Length);

      engine.Init(false, priv);

      byte[] out2 = engine.ProcessBlock(res, 0, res.Length);

      var privInfo = PrivateKeyInfoFactory.CreatePrivateKeyInfo(priv);

      var privBytes = privInfo.GetEncoded();
      var privHex = Hex.ToHexString(privBytes);

      var pubInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pub);
      var pubBytes = pubInfo.GetEncoded();
      var pubHex = Hex.ToHexString(pubBytes);

      System.Diagnostics.Debugger.Break();

      if (!Arrays.AreEqual(out1, out2))
      {
        Fail("generation test failed");
      }

    }



  }

}

/*
 * Tests the licensing classes against the current-user registry, and most tests take a fresh app
 * name so their values stay apart. They cover the plain store, trial start and day counting, a
 * clock set back, encrypted storage, an empty password and malformed keys.
 */
using System;
using Xunit;

namespace Licensing
{
  public class LicensingTests
  {
    // All tests share one registry: each takes an app name of its own.
    static string NewAppName()
    {
      // The GUID in "N" format adds 32 hex digits with no dashes, so every call yields a distinct
      // name.
      return "LicensingTests" + Guid.NewGuid().ToString("N");
    }

    [Fact]
    public void PlainStoreKeepsEachAppsValues()
    {
      string app1 = NewAppName(), app2 = NewAppName();
      new RegistryUtils(app1).SetHKCUValue("Key", "one");
      new RegistryUtils(app2).SetHKCUValue("Key", "two");
      Assert.Equal("one", new RegistryUtils(app1).GetHKCUValue("Key"));
      Assert.Equal("two", new RegistryUtils(app2).GetHKCUValue("Key"));
      Assert.Null(new RegistryUtils(app1).GetHKCUValue("Never set"));
    }

    [Fact]
    public void TrialStartsOnceAndCountsDays()
    {
      string app = NewAppName();
      var lv = new LicenseValidator(app, "secret");
      Assert.True(lv.FirstStart());
      // Before InitTrialPeriod no trial exists, so WithinTrialPeriod is false and DaysToTrialEnd
      // reports -1.
      Assert.False(lv.WithinTrialPeriod());
      Assert.Equal(-1, lv.DaysToTrialEnd());
      lv.InitTrialPeriod(30);

      // A second validator for the same app sees the stored trial, so the state outlives the first
      // object.
      var again = new LicenseValidator(app, "secret");
      Assert.False(again.FirstStart());
      Assert.True(again.WithinTrialPeriod());
      Assert.Equal(30, again.DaysToTrialEnd());
    }

    [Fact]
    public void EndedTrialIsOver()
    {
      var lv = new LicenseValidator(NewAppName(), "secret");
      // A zero-day trial ends today: the day count is 0, yet the trial already counts as over.
      lv.InitTrialPeriod(0);
      Assert.False(lv.WithinTrialPeriod());
      Assert.Equal(0, lv.DaysToTrialEnd());
    }

    [Fact]
    public void ClockSetBackEndsTrial()
    {
      string app = NewAppName();
      var lv = new LicenseValidator(app, "secret");
      lv.InitTrialPeriod(30);
      // Writing tomorrow's date under SoundSettings through the encrypted store looks like a clock
      // set back, which ends the trial.
      new CryptedRegistry(app, "secret").SetHKCUValue("SoundSettings", DateTime.Today.AddDays(1).ToString());
      Assert.False(lv.WithinTrialPeriod());
    }

    [Fact]
    public void TrialIsStoredEncrypted()
    {
      string app = NewAppName();
      new LicenseValidator(app, "secret").InitTrialPeriod(30);
      string raw = new RegistryUtils(app).GetHKCUValue("ProxySettings");
      Assert.NotNull(raw);
      Assert.NotEqual(DateTime.Now.AddDays(30).Date.ToString(), raw);
    }

    [Fact]
    public void EmptyPasswordIsRefused()
    {
      var lv = new LicenseValidator(NewAppName(), "");
      Assert.Throws<ArgumentNullException>(() => lv.InitTrialPeriod(30));
    }

    [Fact]
    public void RegistrationStaysBehindTheKeyCheck()
    {
      var lv = new LicenseValidator(NewAppName(), "secret");
      Assert.False(lv.ProductRegistered());
      Assert.False(lv.RegisterProduct(""));
      Assert.False(lv.RegisterProduct("not hex"));
      Assert.False(lv.RegisterProduct(new string('1', 256)));
      Assert.False(lv.ProductRegistered());
    }

    [Fact]
    public void SelfTestRoundTrips()
    {
      LicenseValidator.Test();
    }
  }
}

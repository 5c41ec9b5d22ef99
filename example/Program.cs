/*
 * Runs a license check at startup: an optional first argument is offered as a product key, then
 * registration is checked, then a trial starts on first launch.
 */
using System;
using Licensing;

namespace Example
{
  class Program
  {
    static void Main(string[] args)
    {
      var validator = new LicenseValidator("Example", "example password");
      if (args.Length > 0)
        Console.WriteLine(validator.RegisterProduct(args[0]) ? "Product key taken." : "Product key refused.");

      // A registered product skips the trial checks entirely.
      if (validator.ProductRegistered())
      {
        Console.WriteLine("Product registered.");
        return;
      }
      if (validator.FirstStart())
        validator.InitTrialPeriod(30);
      if (validator.WithinTrialPeriod())
        Console.WriteLine("Trial: {0} days left.", validator.DaysToTrialEnd());
      else
        Console.WriteLine("The trial is over.");
    }
  }
}

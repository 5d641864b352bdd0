// Stand-in for an Appium server with one Android device: see StandIn.cs.
await AppiumStandIn.StandIn.Create(args).RunAsync();

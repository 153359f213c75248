// The start: plays the host's part for the plug-in. Filled by the start issue.
System.Console.WriteLine("the start is not written yet");

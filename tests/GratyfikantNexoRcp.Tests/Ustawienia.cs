// The tests share the program's static state (Program.Parametry, Program.Polaczenie, the data folder).
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

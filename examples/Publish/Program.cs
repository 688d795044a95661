using System;
using System.Collections.Generic;
using Ralmetra.Launcher.Core;

/// <summary>
/// Publish.exe CLIENT OUTPUT VERSION KEYFILE [--launcher DIR] [--note TEXT] [--include P] [--if-missing P] [--exclude P]
/// Makes (or adds to) an update folder; the key is made on first use and kept in KEYFILE.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 4)
        {
            Console.Error.WriteLine("uso: Publish CLIENTE SAIDA VERSAO ARQUIVO-DA-CHAVE [--launcher PASTA] [--note TEXTO] [--include P] [--if-missing P] [--exclude P]");
            return 2;
        }
        var rules = new PublishRules();
        string launcher = null;
        var notes = new List<UpdateNote>();
        for (var i = 4; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--launcher") launcher = args[i + 1];
            else if (args[i] == "--note") notes.Add(new UpdateNote { Version = args[2], Date = DateTime.Now.ToString("yyyy-MM-dd"), Text = args[i + 1] });
            else (args[i] == "--include" ? rules.Include : args[i] == "--if-missing" ? rules.IfMissing : rules.Exclude).Add(args[i + 1]);
        }
        if (rules.Include.Count == 0) rules.Include.Add("**");
        var key = SigningKey.LoadOrCreate(args[3]);
        var result = Publisher.Publish(args[0], rules, launcher, args[1], key, args[2], Console.WriteLine, default, notes);
        Console.WriteLine($"{result.Manifest.Files.Count} arquivos, {result.NewBlobs} novos ({UpdateEngine.Format(result.NewBytes)} de {UpdateEngine.Format(result.TotalBytes)})");
        Console.WriteLine("publicKey: " + key.PublicKey);
        return 0;
    }
}

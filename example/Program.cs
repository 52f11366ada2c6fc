/*
 * Parses an MGF file into Spectrum objects, searches them with an MSAmandaEngine set up for
 * trypsin and two modifications, and prints each spectrum's matches, targets before decoys. The
 * whole MGF is parsed before the search, since the engine takes the full spectrum list in one
 * call. The titles dictionary uses the same SpectrumId keys as the results, so it is only read
 * back when printing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MSAmanda.Core;
using MSAmanda.Utils;

// A caller's part: reads a target FASTA, a decoy FASTA and an MGF file, searches the spectra and
// prints each spectrum's matches.
if (args.Length != 3)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- TARGET.fasta DECOY.fasta SPECTRA.mgf");
    // Exit code 1 marks wrong arguments; a completed search returns 0.
    return 1;
}

var spectra = new List<Spectrum>();
var titles = new Dictionary<int, string>();
Spectrum spectrum = null;
foreach (var line in File.ReadLines(args[2]).Select(l => l.Trim()))
{
    if (line == "BEGIN IONS")
    {
        // Ids are 1-based and follow file order, so the third BEGIN IONS gets SpectrumId 3; every
        // field and peak line below updates this latest spectrum.
        spectrum = new Spectrum { SpectrumId = spectra.Count + 1, Precursor = new Precursor() };
        spectra.Add(spectrum);
    }
    else if (line.StartsWith("TITLE=")) titles[spectrum.SpectrumId] = line.Substring(6);
    else if (line.StartsWith("PEPMASS=")) spectrum.Precursor.MOverZ = double.Parse(line.Substring(8).Split(' ')[0], CultureInfo.InvariantCulture);
    else if (line.StartsWith("CHARGE=")) spectrum.Precursor.Charge = int.Parse(line.Substring(7).TrimEnd('+'));
    else if (line.Length > 0 && char.IsDigit(line[0]))
    {
        var parts = line.Split(' ', '\t');
        var mz = double.Parse(parts[0], CultureInfo.InvariantCulture);
        // Peaks is keyed by the rounded m/z times 100000 (500.123456 gives 50012346), while Masses
        // keeps the exact m/z in file order.
        spectrum.Peaks[ChemicalUtils.GetMassIndex(mz)] = double.Parse(parts[1], CultureInfo.InvariantCulture);
        spectrum.Masses.Add(mz);
    }
}

var modifications = new List<Modification>
{
    new Modification("Carbamidomethyl", 'C', 57.021464, 57.0513, true),
    new Modification("Oxidation", 'M', 15.994915, 15.9994, false)
};
var engine = new MSAmandaEngine(".", ".", 100, 1000, new List<FastaDBFile> { new FastaDBFile(args[0], args[1]) },
    new InstrumentSetting(), new Enzyme("Trypsin", "KR", "P", true), true, new Tolerance(10, MassUnit.PPM),
    new Tolerance(0.02, MassUnit.DA), modifications);
engine.MessageNotificationEvent += (sender, e) => Console.WriteLine(e.Message);

var results = engine.PerformSearch(spectra);

foreach (var result in results.OrderBy(r => r.Key))
{
    // A spectrum without a TITLE line prints empty parentheses, because GetValueOrDefault yields
    // null.
    Console.WriteLine($"Spectrum {result.Key} ({titles.GetValueOrDefault(result.Key)}):");
    var matches = result.Value.ResultsFirstSearchTarget.Select(kv => (kv, "target"))
        .Concat(result.Value.ResultsFirstSearchDecoy.Select(kv => (kv, "decoy")));
    // Each entry pairs an internal score with all peptides sharing it; InternalScore2MSAmandaScore
    // converts that score for printing.
    foreach (var ((score, peptides), kind) in matches)
    {
        foreach (var peptide in peptides)
        {
            Console.WriteLine($"  rank {peptide.MSAmandaRank}  score {MSAmandaEngine.InternalScore2MSAmandaScore(score):F2}  " +
                $"{peptide}  {string.Join(",", peptide.ProteinReferences.Select(r => r.Accession))}  {kind}");
        }
    }
}
return 0;

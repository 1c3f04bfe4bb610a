using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace XmlToCsv.Tests
{
	// Program keeps its options and columns in static fields, so each test starts the built
	// program as its own process, in a fresh folder holding the input it wrote.
	public class ProgramTests : IDisposable
	{
		const string Livres = "<?xml version=\"1.0\"?><catalog>"
			+ "<book id=\"1\"><title>Café</title><tag>a</tag><tag>b</tag></book>"
			+ "<book id=\"2\"><title>Thé</title><tag>c</tag></book></catalog>";

		static readonly string[] Sortie = {
			"catalog book title;catalog book tag;catalog book tag1;", "Caf?;a;b;", "Th?;c;b;" };

		string dossier = Directory.CreateTempSubdirectory().FullName;

		public void Dispose()
		{
			Directory.Delete(dossier, true);
		}

		void Ecrire(string nom, string texte)
		{
			File.WriteAllText(Path.Combine(dossier, nom), texte);
		}

		string[] Lancer(string sortie, params string[] args)
		{
			ProcessStartInfo psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dossier };
			psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "XmlToCsv.dll"));
			foreach (string a in args)
			{
				psi.ArgumentList.Add(a);
			}
			Process.Start(psi).WaitForExit();
			string chemin = Path.Combine(dossier, sortie);
			return File.Exists(chemin) ? File.ReadAllLines(chemin) : null;
		}

		[Fact]
		public void Convert_WritesHeaderAndRowsInAscii()
		{
			Ecrire("books.xml", Livres);
			Assert.Equal(Sortie, Lancer("books.CSV", "books.xml"));

			// A self-closing element keeps its column's rows aligned, CDATA is text, and a value
			// holding the separator or a quote is quoted.
			Ecrire("p.xml", "<?xml version=\"1.0\"?><r><p><n>a;\"b\"</n><d/></p><p><n><![CDATA[c]]></n><d>x</d></p></r>");
			Assert.Equal(new[] { "r p n;r p d;", "\"a;\"\"b\"\"\";;", "c;x;" }, Lancer("p.CSV", "p.xml"));
		}

		[Fact]
		public void Sep_IsADecimalCharacterCode()
		{
			Ecrire("books.xml", Livres);
			Assert.Equal(Array.ConvertAll(Sortie, s => s.Replace(';', ',')), Lancer("books.CSV", "SEP=44", "books.xml"));
		}

		[Fact]
		public void Nom_NamesTheOutputAndAddsCsvWhenItHasNoDot()
		{
			Ecrire("books.xml", Livres);
			Assert.Equal(Sortie, Lancer("sortie.CSV", "NOM=sortie", "books.xml"));
			Assert.Equal(Sortie, Lancer("sortie.txt", "NOM=sortie.txt", "books.xml"));
		}

		[Fact]
		public void NonTitre_LeavesOutTheHeader()
		{
			Ecrire("books.xml", Livres);
			Assert.Equal(Sortie[1..], Lancer("books.CSV", "NON_TITRE", "books.xml"));
		}

		[Fact]
		public void Txl_PadsOrCutsToWidthsWithNoSeparatorWithoutSep()
		{
			Ecrire("books.xml", Livres);
			Ecrire("gabarit.txl", "2;0;3");
			Assert.Equal(new[] { "Cab  ", "Thb  " }, Lancer("books.CSV", "TXL=gabarit.txl", "books.xml"));
			Assert.Equal(new[] { "Ca;;b  ;", "Th;;b  ;" }, Lancer("books.CSV", "TXL=gabarit.txl", "SEP=59", "books.xml"));
		}

		[Fact]
		public void ErrorPaths()
		{
			// No input named, or one that does not exist: nothing is written.
			Assert.Null(Lancer("absent.CSV", "absent.xml"));
			Assert.Empty(Directory.GetFileSystemEntries(dossier));

			// A file that fails on both attempts writes no partial CSV.
			Ecrire("coupe.xml", "<r><p><n>a</n></p><p><n>b");
			Assert.Null(Lancer("coupe.CSV", "coupe.xml"));

			Ecrire("books.xml", Livres);
			Assert.Equal(Array.ConvertAll(Sortie, s => s.Replace(';', '\0')), Lancer("books.CSV", "SEP=x", "books.xml"));

			// A template whose first line cannot be read is ignored.
			Ecrire("vide.txl", "");
			Assert.Equal(Sortie, Lancer("books.CSV", "TXL=vide.txl", "books.xml"));
		}

		[Fact]
		public void SecondAttempt_StartsFromEmptyColumns()
		{
			File.WriteAllBytes(Path.Combine(dossier, "l.xml"), Encoding.Latin1.GetBytes(
				"<?xml version=\"1.0\" encoding=\"UTF-8\"?><r><p><n>Café</n><v>1</v></p><p><n>Thé</n><v>2</v></p></r>"));
			Assert.Equal(new[] { "r p n;r p v;", "Caf?;1;", "Th?;2;" }, Lancer("l.CSV", "l.xml"));
		}
	}
}

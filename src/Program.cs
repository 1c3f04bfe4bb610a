/*
 * Converts an XML file into a CSV or fixed-width text file. Main reads key=value arguments into
 * static settings, then streams the XML with XmlTextReader, keeping one Node per distinct path of
 * element names and collecting the text values found under it. It then writes one line per value
 * index: each line takes the nth value of every node that has values, and repeats a node's last
 * value once that node runs out. FormatTXL sizes fields to the widths from the TXL template or
 * quotes them, and MaxValues gives the number of lines; both read the static state that parsing
 * fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace XmlToCsv
{
	class Program
	{
		static string fileName = "";
		/// <summary>
		/// SEP= takes a character code, not a character: SEP=9 gives a tab, and a non-numeric value
		/// becomes 0 through Valeur_Integer.
		/// </summary>
		static char SEP = ';';
		static string NOM = "";
		static string TXL = "";
		static bool NON_TITRE = false;
		static List<Node> nodes = new List<Node>();
		/// <summary>
		/// Field widths from the first line of the TXL file, in column order; null when there is no
		/// template or it could not be read.
		/// </summary>
		static int[] TXL_champs;
		static bool SEP_defini = false;

		static void Main(string[] args)
		{
			// Keys are found with IndexOf anywhere in the argument, but Substring(4) assumes the
			// key starts it; a later argument overrides an earlier one.
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i].IndexOf("SEP=") >= 0)
				{
					SEP = (char)Valeur_Integer(args[i].Substring(4));
					SEP_defini = true;
				}
				else if (args[i].IndexOf("NOM=") >= 0)
				{
                    string n = args[i].Substring(4).Trim();
					if (n.Length > 0)
					{
						// NOM=out becomes out.CSV, while a name containing any dot is kept as
						// given.
						if (n.IndexOf('.') < 0)
						{
							n += ".CSV";
						}
						NOM = n;
					}
				}
				else if (args[i].IndexOf("TXL=") >= 0)
				{
					// A TXL file that does not exist is ignored without any message.
					if (File.Exists(args[i].Substring(4).Trim()))
					{
						try
						{
							TXL = args[i].Substring(4).Trim();
							StreamReader r = new StreamReader(TXL);
							// Only the first line is read, split on ';' whatever SEP is; a
							// non-numeric width becomes 0.
							string[] champs = r.ReadLine().Split(';');
							TXL_champs = new int[champs.Length];
							for (int c = 0; c < champs.Length; c++)
							{
								TXL_champs[c] = Valeur_Integer(champs[c]);
							}
							r.Close();
						}
						catch
						{
							// Any read failure leaves the program running without a template.
							TXL = "";
							TXL_champs = null;
						}
					}
				}
				else if (args[i].IndexOf("NON_TITRE") >= 0)
				{
					NON_TITRE = true;
				}
				else if (args[i].IndexOf('.') >= 0 && File.Exists(args[i].Trim()))
				{
					// Any other argument with a dot that names an existing file is taken as input;
					// the last such argument wins.
					fileName = args[i].Trim();
				}
			}

			// With no input file the program ends with exit code 0 and writes nothing.
			if (fileName == "") { return; }

            if (NOM == "")
            {
                // data.xml becomes data.CSV; fileName always contains a dot because of the check
                // on the input argument.
                NOM = fileName.Substring(0, fileName.LastIndexOf('.')) + ".CSV";
            }

            int l = 0;
            bool ok = false;
            Encoding enc = null;

            // Makes at most two attempts: the first uses the encoding XmlTextReader detects, and
            // after any failure the second reads with Encoding.Default.
            while (l < 2 && !ok)
            {
                // Drops nodes collected by a failed first attempt so the retry starts empty.
                nodes.Clear();
                try
                {
                    XmlTextReader tr;
                    if (enc == null)
                    {
                        tr = new XmlTextReader(fileName);
                    }
                    else
                    {
                        StreamReader sr = new StreamReader(fileName, enc);
                        tr = new XmlTextReader(sr);
                    }
                    tr.XmlResolver = null;

                    {
                        string xml_parents = "";
                        int idNode = -1;
                        string prev = "";
                        int rep = 0;
                        // This first node, normally the XML declaration, is consumed here and
                        // never reaches the switch below.
                        tr.Read();

                        enc = tr.Encoding;
                        while (tr.Read())
                        {
                            tr.MoveToElement();
                            switch (tr.NodeType)
                            {
                                case XmlNodeType.Element:
                                    xml_parents += ' ' + tr.Name;
                                    xml_parents = xml_parents.Trim();
                                    // An element whose path equals the previously opened path gets
                                    // a counter suffix: <a><b/><b/><b/></a> gives nodes "a b", "a
                                    // b1", "a b2". Repeated records separated by other elements,
                                    // such as rows with child fields, keep the same path and share
                                    // nodes.
                                    if (prev == xml_parents)
                                    {
                                        rep++;
                                        xml_parents += rep.ToString();
                                    }
                                    else
                                    {
                                        prev = xml_parents;
                                        rep = 0;
                                    }

                                    // Linear search by path, so nodes keep first-seen order, which
                                    // sets the column order.
                                    Node nn = nodes.Find(n => n.name == xml_parents);
                                    if (nn == null)
                                    {
                                        nn = new Node();
                                        nn.name = xml_parents;
                                        nodes.Add(nn);
                                    }
                                    idNode = nodes.IndexOf(nn);
                                    // A self-closing element produces no EndElement, so its empty
                                    // value is added and its name popped off the path here.
                                    if (tr.IsEmptyElement)
                                    {
                                        nodes[idNode].values.Add("");
                                        if (xml_parents.LastIndexOf(' ') >= 0)
                                        {
                                            xml_parents = xml_parents.Substring(0, xml_parents.LastIndexOf(' '));
                                        }
                                        else
                                        {
                                            xml_parents = "";
                                        }
                                    }
                                    // Counts openings so EndElement can tell whether this element
                                    // received a value.
                                    nodes[idNode].countOpen++;
                                    break;

                                case XmlNodeType.CDATA:
                                case XmlNodeType.Text:
                                    // Text before the first element is dropped; later text goes to
                                    // the most recently opened element, even after one of its
                                    // children has closed.
                                    if (idNode >= 0)
                                    {
                                        nodes[idNode].values.Add(tr.Value);
                                    }
                                    break;

                                case XmlNodeType.EndElement:
                                    // An element closed with nothing opened inside it and no text,
                                    // such as <b></b>, gets an empty value so its values keep pace
                                    // with its openings.
                                    if (prev == xml_parents && idNode >= 0 && nodes[idNode].values.Count < nodes[idNode].countOpen)
                                    {
                                        nodes[idNode].values.Add("");
                                    }
                                    if (xml_parents.LastIndexOf(' ') >= 0)
                                    {
                                        xml_parents = xml_parents.Substring(0, xml_parents.LastIndexOf(' '));
                                    }
                                    else
                                    {
                                        xml_parents = "";
                                    }
                                    break;

                                // Attributes are not collected.
                                case XmlNodeType.Attribute:
                                    break;
                            }
                        }
                    }
                    tr.Close();
                    ok = true;
                }
                catch
                {
                    enc = Encoding.Default;
                    l++;
                }
            }
            // After two failed reads the exit code is 1 and no file is written.
            if (!ok) { Environment.ExitCode = 1; return; }

			try
			{
				// Encoding.ASCII writes every non-ASCII character as '?'.
				StreamWriter w = new StreamWriter(NOM, false, Encoding.ASCII);
				// The header appears only when neither NON_TITRE nor a template is given, and it
				// lists only nodes with values, each followed by SEP.
				if (!NON_TITRE && TXL == "")
				{
					string titre = "";
					for (int i = 0; i < nodes.Count; i++)
					{
						if (nodes[i].values.Count > 0)
						{
							titre += nodes[i].name + SEP;
						}
					}
					w.WriteLine(titre);
				}
				int nMaxValues = MaxValues();
				if (nMaxValues > 0)
				{
					string value;
					for (int numValue = 0; numValue < nMaxValues; numValue++)
					{
						value = "";
						int champ = 0;
						for (int numNode = 0; numNode < nodes.Count; numNode++)
						{
							if (numValue < nodes[numNode].values.Count)
							{
								// Without SEP=, the fields the template covers are written back
								// to back with no separator.
								if (!SEP_defini && TXL_champs != null && champ < TXL_champs.Length)
								{
									value += FormatTXL(champ, nodes[numNode].values[numValue]);
								}
								else
								{
									value += FormatTXL(champ, nodes[numNode].values[numValue]) + SEP;
								}
								// champ numbers only the fields written, so template widths apply
								// in that order.
								champ++;
							}
							else if (nodes[numNode].values.Count > 0)
							{
								if (!SEP_defini && TXL_champs != null && champ < TXL_champs.Length)
								{
									value += FormatTXL(champ, nodes[numNode].values[nodes[numNode].values.Count - 1]);
								}
								else
								{
									value += FormatTXL(champ, nodes[numNode].values[nodes[numNode].values.Count - 1]) + SEP;
								}
								champ++;
							}
						}
						w.WriteLine(value);
					}

				}
				w.Close();
			}
			catch (Exception)
			{
				// Any write error sets exit code 1.
				Environment.ExitCode = 1;
			}

		}

		/// <summary>
		/// Returns 0 when no node has values, leaving at most the header line.
		/// </summary>
		static int MaxValues()
		{
			int max = 0;
			for (int i = 0; i < nodes.Count; i++)
			{
				if (nodes[i].values.Count > max)
				{
					max = nodes[i].values.Count;
				}
			}
			return max;
		}

		static string FormatTXL(int champ, string value)
		{
			if (TXL_champs != null && champ < TXL_champs.Length)
			{
				// Pads with spaces, then cuts to the width: "abc" at width 5 gives "abc  ",
				// "abcdef" at width 4 gives "abcd". Template fields are never quoted.
				string n = value + new string(' ', TXL_champs[champ]);
				return n.Substring(0, TXL_champs[champ]);
			}
			else if (value.IndexOfAny(new char[] { SEP, '"', '\r', '\n' }) >= 0)
			{
				// A field holding the separator, a quote or a line break is quoted, its quotes doubled.
				return "\"" + value.Replace("\"", "\"\"") + "\"";
			}
			else
			{
				return value;
			}
		}

		/// <summary>
		/// Returns 0 for any string that is not an Int32.
		/// </summary>
		private static int Valeur_Integer(string str)
		{
			try
			{
				return (Int32.Parse(str));
			}
			catch
			{
				return (0);
			}
		}

	}

	/// <summary>
	/// One record per distinct element path, holding its values in document order.
	/// </summary>
	class Node
	{
		public string name;
		public int countOpen;
		public List<string> values = new List<string>();
	}
}

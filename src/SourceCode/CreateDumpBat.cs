/*
 * Turns a CSV list of selected hardware performance counters into a Windows batch script that
 * replays a capture once per counter set and moves each result log into a per-capture folder. With
 * three arguments, Main first runs Statistics, which groups the selected rows into per-line sets
 * and writes the special SQ lines. It then passes that intermediate file to CreateBat. With two
 * arguments, the input is assumed to be in that grouped form already. CreateBat emits one or more
 * replay commands per input line, builds them from the shared command fragments held in the
 * fields, and numbers the logs with a running index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;


namespace CreateDumpBat
{
    class Program
    {
        /// <summary>
        /// Needs at least two arguments, otherwise indexing args throws. With three, args[1] is
        /// both Statistics' output and CreateBat's input, and args[2] is the batch file.
        /// </summary>
        static void Main(string[] args)
        {
            string infile = args[0];
            string outfile = args[1];

            Program p = new Program();
            if (args.Length == 3)
            {
                p.Statistics(infile, outfile);
                infile = outfile;
                outfile = args[2];
            }
            p.CreateBat(infile, outfile);
        }

        /// <summary>
        /// %cd% and %1 are expanded by cmd when the script runs, so the script must be called with
        /// the capture name as its first argument; every replay command starts with this prefix.
        /// </summary>
        private string cmd1 = "%cd%\\pm4trace-2017-04-07\\pm4p2 -pm4=%cd%\\pm4\\%1.pm4";
        private string cmd2 = "-notcflush -nocbflush -nodbflush -nd -perfgz -nolog -ibsurf=256 -pcsurf=8";
        private string cmdlog = "-notcflush -nocbflush -nodbflush -nd -perfgz -log -mar";
        /// <summary>
        /// A tab-separated move command; CreateBat appends an index or "perCB" plus ".log.gz" to
        /// form the destination name, e.g. hdwr_3.log.gz.
        /// </summary>
        private string counter_path = "move\tpm4play_perf.gz\tlogs\\%1_data\\all_counters\\hdwr_";
        /// <summary>
        /// Parallel to shader_type: entry j gives the two digits appended to Reg_iwr and Reg_wr,
        /// and shader_type[j] the suffix for the same command, so both arrays must keep equal
        /// length.
        /// </summary>
        private string[] id_list = { "41", "02", "04", "08", "10", "20" };
        private string[] shader_type = { "_PSCS", "_VS", "_GS", "_ES", "_HS", "_LS" };
        private string Reg_iwr = "-iwr=D9E0,000000";
        private string Reg_wr = "-wr=D9E0,000000";
        /// <summary>
        /// FileMode.Open throws if the file does not exist.
        /// </summary>
        public StreamReader OpenFile(string inputfile)
        {
            FileStream stream = new FileStream(inputfile, FileMode.Open);
            return new StreamReader(stream);
        }

        /// <summary>
        /// FileMode.Create overwrites an existing file of the same name.
        /// </summary>
        public StreamWriter CreateFile(string output)
        {
            FileStream stream = new FileStream(output, FileMode.Create);
            return new StreamWriter(stream);
        }

        /// <summary>
        /// Reads rows of the form chk,?,block,counter,name and writes one line per group of non-SQ
        /// and ordinary SQ counters, closing a group as soon as a non-SQ row repeats a block
        /// already in it. It then writes three lines for the SQS pixel-shader, SQS accumulating and
        /// SQC counters, which CreateBat recognises by their prefixes.
        /// </summary>
        public void Statistics(string inputfile, string outfile)
        {
            var removelist = new List<List<string>>();
            var removelist_index = new List<List<string>>();
            var addlist = new List<string>();
            var addlist_index = new List<string>();
            var removelist_PS = new List<string>();
            var removelist_ACC_PS = new List<string>();
            var sqc_list = new List<string>();
            var reader = OpenFile(inputfile);
            // SQ counter indices that are pulled out into the SQS lines instead of joining a
            // group.
            var range = new List<string> { "4", "5", "11", "12", "13",
                                        "15", "25", "26", "27", "28",
                                        "29", "30", "31", "32", "33",
                                        "34", "35", "36", "37", "38",
                                        "39", "40", "41", "42", "43",
                                        "44", "45", "46", "74", "75",
                                        "76", "77", "78", "79", "80",
                                        "81", "82", "83", "84", "85", "86","87","88"};
            var writer = CreateFile(outfile);
            string strline = reader.ReadLine();
            while (strline != null)
            {
                // A row with fewer than five fields throws here.
                var data = strline.Split(',');
                string chk = data[0];
                string block = data[2];
                string tmpcounter = data[3];
                string Name = data[4];
                bool complete = true;
                bool complete_chk = true;
                // Rows whose first field is not exactly "yes" are skipped.
                if (chk == "yes")
                {
                    if (block == "SQ")
                    {
                        // The values in range are distinct, so at most one iteration matches and
                        // each counter lands in one list.
                        for (int j = 0; j < range.Count; j++)
                        {
                            if (tmpcounter == range[j])
                            {
                                complete_chk = false;
                                if (Name.Contains("_LEVEL_"))
                                {
                                    removelist_ACC_PS.Add(tmpcounter);
                                }
                                else
                                {
                                    removelist_PS.Add(tmpcounter);
                                }


                            }

                        }
                        if (complete_chk)
                        {
                            // SQ counters outside range go either to the SQC line or, without any
                            // duplicate-block check, into the current group.
                            if (Name.Contains("SQC_PERF_SEL_"))
                            {
                                sqc_list.Add(tmpcounter);
                            }
                            else
                            {
                                addlist.Add(block);
                                addlist_index.Add(tmpcounter);
                            }
                        }
                        strline = reader.ReadLine();
                        continue;
                    }

                    else if (addlist.Count == 0)
                    {
                        addlist.Add(block);
                        addlist_index.Add(tmpcounter);
                        strline = reader.ReadLine();
                        continue;
                    }
                    else
                    {
                        // Example: rows CB 1, DB 2, CB 3 write "CB1,DB2," when CB 3 arrives, and
                        // CB 3 then starts the next group.
                        for (int j = 0; j < addlist.Count; j++)
                        {
                            if (block == addlist[j])
                            {
                                removelist.Add(addlist);
                                removelist_index.Add(addlist_index);
                                for (int z = 0; z < addlist.Count; z++)
                                {
                                    writer.Write(addlist[z] + addlist_index[z] + ",");
                                }
                                writer.WriteLine();                               
                                addlist.Clear();
                                addlist_index.Clear();
                                addlist.Add(block);
                                addlist_index.Add(tmpcounter);
                                complete = false;
                                break;
                            }
                        }
                        if (complete)
                        {
                            addlist.Add(block);
                            addlist_index.Add(tmpcounter);
                        }
                    }

                }
                strline = reader.ReadLine();
            }
            // Flushes the last open group. The three SQ lines are always written, one each, even
            // when their lists are empty.
            removelist.Add(addlist);
            removelist_index.Add(addlist_index);
            for (int j = 0; j < addlist.Count; j++)
            {
                writer.Write(addlist[j] + addlist_index[j] + ",");
            }
            writer.WriteLine();
            for (int j = 0; j < removelist_PS.Count; j++)
            {
                writer.Write("SQS_PS" + removelist_PS[j] + ",");
            }
            writer.WriteLine();
            for (int j = 0; j < removelist_ACC_PS.Count; j++)
            {
                // The empty field after each entry is what the two-step advance in CreateBat's
                // accumulating branch steps over.
                writer.Write("SQS_ACC" + removelist_ACC_PS[j] + ",,");
            }
            writer.WriteLine();
            for (int j = 0; j < sqc_list.Count; j++)
            {
                writer.Write("SQC" + sqc_list[j] + ",");
            }
            writer.WriteLine();


            reader.Close();
            writer.Close();
        }

        /// <summary>
        /// Writes a header that creates logs\%1_data\all_counters. Each input line then becomes one
        /// replay command, or six for SQS lines, followed by a move of pm4play_perf.gz to
        /// hdwr_N.log.gz. It ends with a per-command-buffer run and the log conversion.
        /// </summary>
        public void CreateBat(string input, string batfile)
        {
            string[] tmp;
            var reader = OpenFile(input);
            var writer = CreateFile(batfile);

            int idx = 0;
            //create file folder
            writer.WriteLine("cd logs");
            writer.WriteLine("mkdir %1_data");
            writer.WriteLine("mkdir %1_data\\all_counters");
            writer.WriteLine("cd ..");
            writer.WriteLine("\n");
            //process statistics
            string strline = reader.ReadLine();
            while (strline != null)
            {
                tmp = strline.Split(',');
                // The first non-digit run of the first field names the line's kind, e.g.
                // "SQS_ACC12" gives "SQS_ACC" and "CB1" gives "CB".
                string block = Regex.Match(tmp[0], @"\D+").Value.Trim();
                string command = cmd1 + " -perfper=draw ";
                string str = "";
                bool complete = true;

                if (block.Contains("SQS_"))
                {
                    bool acc_enable = false;
                    complete = false;
                    if (block == "SQS_ACC")
                    {
                        acc_enable = true;
                    }
                    string tmpctr = "";
                    int cfgidx = 0;
                    // Example: "SQS_ACC12,,SQS_ACC13,," builds SQ0:12:SQ12intepret plus
                    // SQ1:1:SQ1intepret, then SQ2 and SQ3 for 13. Each entry reads the field after
                    // it, so an accumulating line whose last field is non-empty would index past
                    // the end.
                    for (int i = 0; i < tmp.Length; )
                    {
                        if (tmp[i] != "")
                        {
                            string data = Regex.Match(tmp[i], @"\d+").Value.Trim();
                            if (acc_enable)
                            {
                                tmpctr = tmpctr + " -perfctr=" + "SQ" + cfgidx + ":" + data + ":" + "SQ" + data + "intepret" + " -perfctr=" + "SQ" + (cfgidx + 1) + ":1:SQ1intepret" + tmp[i + 1].Trim();

                                cfgidx = cfgidx + 2;
                                i = i + 2;
                            }
                            else
                            {
                                tmpctr = tmpctr + " -perfctr=" + "SQ" + cfgidx + ":" + data + ":" + "SQ" + data + "intepret";
                                cfgidx++;
                                i++;
                            }
                        }
                        else
                        {
                            i++;
                        }
                    }

                    // One SQS line yields six commands, one per id_list entry. For example, j = 0
                    // adds -iwr=D9E0,00000041 and -wr=D9E0,00000041 and turns each "intepret"
                    // placeholder into "_PSCS". Each command gets its own log index.
                    for (int j = 0; j < id_list.Length; j++)
                    {
                        // Both branches build the same command string.
                        if (acc_enable)
                        {
                            str = command + " " + Reg_iwr + id_list[j] + " " + Reg_wr + id_list[j] + " " + cmd2 + tmpctr.Replace("intepret", shader_type[j]);
                        }
                        else
                        {
                            str = command + " " + Reg_iwr + id_list[j] + " " + Reg_wr + id_list[j] + " " + cmd2 + tmpctr.Replace("intepret", shader_type[j]);
                        }

                        writer.WriteLine(str);
                        writer.WriteLine(counter_path + idx + ".log.gz");
                        idx++;
                        writer.WriteLine();
                    }
                }
                else if (block == "SQC")
                {
                    // The counter slot number is the field position i, so with no empty fields
                    // before the last, "SQC5,SQC9," gives SQ0:5 and SQ1:9.
                    writer.Write(cmd1 + " -perfper=draw " + cmd2 + "  -iwr=D9E0,0000007F");
                    for (int i = 0; i < tmp.Length; i++)
                    {
                        if (tmp[i] != "")
                        {
                            string data = Regex.Match(tmp[i], @"\d+").Value.Trim();
                            writer.Write(" -perfctr=" + "SQ" + i + ":" + data + ":" + "SQ" + data + ":0x000ff000");
                        }
                    }
                }
                else
                {
                    // Other lines pass each non-empty field through unchanged, e.g. "CB1" becomes
                    // -perfctr=CB1.
                    writer.Write(cmd1 + " -perfper=draw " + cmd2 + " ");
                    for (int i = 0; i < tmp.Length; i++)
                    {
                        if (tmp[i] != "")
                        {
                            writer.Write("-perfctr=" + tmp[i] + " ");
                        }
                    }
                }
                // SQS lines already wrote their own log moves and indices inside their loop, so
                // only the SQC and generic branches finish here.
                if (complete)
                {
                    writer.WriteLine();
                    writer.WriteLine(counter_path + idx + ".log.gz");
                    writer.WriteLine("\n");
                    idx++;
                }
                strline = reader.ReadLine();
            }
            // A final run sampled per command buffer with logging on, moved to hdwr_perCB.log.gz
            // rather than to a numbered log.
            writer.WriteLine(cmd1 + " -perfper=cb " + cmdlog + " -perfctr=GRBM0:2:GRBM2");
            writer.WriteLine(counter_path + "perCB.log.gz");


            writer.WriteLine("move pm4play.log  logs\\%1_data\\all_counters\\");
            writer.WriteLine("move monitorregs.txt logs\\%1_data\\all_counters\\");
            writer.WriteLine("\n");
            // Converts hdwr_0.log.gz, the first numbered log, and renames the resulting CSVs with
            // the capture name as a prefix.
            writer.WriteLine("call release_for_new_script\\Log2CSVMT.exe -counter_reg logs\\%1_data\\all_counters\\hdwr_0.log.gz tonga counter_op.txt");
            writer.WriteLine("move  logs\\%1_data\\all_counters\\register_statistics.csv.gz logs\\%1_data\\all_counters\\%1_Reg.csv.gz");
            writer.WriteLine("move  logs\\%1_data\\all_counters\\perCB.csv.gz logs\\%1_data\\all_counters\\%1_perCB.csv.gz");
            writer.WriteLine("move  logs\\%1_data\\all_counters\\counter_statistics.csv.gz  logs\\%1_data\\all_counters\\%1_Perf.csv.gz");
            reader.Close();
            writer.Close();
        }
    }
}

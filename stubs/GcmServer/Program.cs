// Stand-in for the GCM server of the AX500 turnstiles (TCP, 127.0.0.1:19004), which the Acces service
// (AX500Manager) connects to. It plays the turnstiles: each line read on stdin is an event whose frame
// (STX key=value;... ETX, Latin-1; nEntry the last number of <ip>, nReader 1 on side L, 2 on R) goes to the service;
// each frame the service sends back (key=value;... ESC ETX CR LF) is printed as "< frame", each frame sent as "> frame".
// Events, <ip> the turnstile, <side> L or R:
//   billet <ip> <side> <barcode>     ticket read (event 1)
//   entree <ip> <side>               passage in (event 40)       sortie <ip> <side>          passage out (event 41)
//   entree-forcee <ip> <side>        forced passage in (9)       sortie-forcee <ip> <side>   forced passage out (10)
//   offline <ip> <side> <batch>      offline batch acknowledged (cMode A, event 101, dwBatchID <batch>)
//   attente <ms>                     pause
// At the end of stdin it waits one second and closes the connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public static class Program
{
    static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
    static readonly Dictionary<string, string> Evenements = new Dictionary<string, string>
    {
        { "billet", "1" }, { "entree", "40" }, { "sortie", "41" }, { "entree-forcee", "9" }, { "sortie-forcee", "10" }, { "offline", "101" }
    };

    public static void Main()
    {
        TcpListener serveur = new TcpListener(IPAddress.Loopback, 19004);
        serveur.Start();
        Console.WriteLine("GCM : 127.0.0.1:19004");
        using (TcpClient client = serveur.AcceptTcpClient())
        {
            NetworkStream flux = client.GetStream();
            new Thread(() => Lire(flux)) { IsBackground = true }.Start();
            int compteur = 0;
            string ligne;
            while ((ligne = Console.ReadLine()) != null)
            {
                string[] mots = ligne.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (mots.Length == 2 && mots[0] == "attente")
                {
                    Thread.Sleep(int.Parse(mots[1]));
                }
                else if (mots.Length >= 3 && Evenements.ContainsKey(mots[0]))
                {
                    compteur++;
                    string trame = string.Format("nMsgCnt={0};dwBatchID={1};nRepCnt=0;wCounter={0};nSide={2};nReader={3};nEntry={9};"
                        + "cMode={4};nEventType={5};nDTType=0;szIPAdr={6};szOEMData={7};wDataNumb={8}",
                        compteur, mots[0] == "offline" && mots.Length > 3 ? mots[3] : compteur.ToString(), mots[2], mots[2] == "R" ? 2 : 1,
                        mots[0] == "offline" ? "A" : "E", Evenements[mots[0]], mots[1],
                        mots[0] == "billet" && mots.Length > 3 ? mots[3] : "", mots[0] == "billet" && mots.Length > 3 ? mots[3].Length : 0, mots[1].Substring(mots[1].LastIndexOf('.') + 1));
                    byte[] octets = Latin1.GetBytes("\x02" + trame + "\x03");
                    flux.Write(octets, 0, octets.Length);
                    Console.WriteLine("> " + trame);
                }
                else if (mots.Length > 0)
                {
                    Console.WriteLine("? " + ligne);
                }
            }
            Thread.Sleep(1000);
        }
        serveur.Stop();
    }

    static void Lire(Stream flux)
    {
        StringBuilder trame = new StringBuilder();
        try
        {
            int b;
            while ((b = flux.ReadByte()) >= 0)
            {
                if (b == 3)
                {
                    Console.WriteLine("< " + trame);
                    trame.Length = 0;
                }
                else if (b != 27 && b != 13 && b != 10)
                {
                    trame.Append(Latin1.GetString(new[] { (byte)b }));
                }
            }
        }
        catch (IOException)
        {
        }
    }
}

/*
 * Advertises this machine over multicast DNS as an AirPlay and RAOP receiver, and also offers
 * lookup of other services. Serve stores the identity, builds one responder callback per record
 * type, starts the shared multicast service if needed, and sends a PTR query for both service
 * types. On each incoming query every callback runs against every question. A record whose name
 * and type match becomes an answer; otherwise it is added as additional. A response goes out on
 * the receiving interface only when at least one answer was produced, after duplicate additional
 * records are removed. All state is static, so there is one advertisement per process and a later
 * Serve replaces it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using System.Net.NetworkInformation;
using Makaretu.Dns;
using Zeroconf;
namespace Xilium.CefGlue.BrowserProcess.Airplay;

public class AirplayMDns
{
	static string pwdTrue = "pw=true";
    static string pwdFalse ="pw=false";

    /// <summary>
    /// Created once by InitNetServices and never replaced; all sends and the query handler go
    /// through it.
    /// </summary>
    static MulticastServiceNets mdnsService = null;
    static string hostname = null;
    static string mac = null;
    static string name = null;
    static string pk = null;
    static List<string> raop_txtRecords = null;
    static List<string> airplay_txtRecords = null;
    /// <summary>
    /// PORT_AIRPLAY and PORT_RAOP only appear in the SRV records; nothing here listens on them.
    /// </summary>
    static ushort PORT_AIRPLAY = 7100;
    static ushort PORT_RAOP = 5000;
    static bool usePassword = false;
    static string raoplocal = "_raop._tcp.local";
    static string airplaylocal = "_airplay._tcp.local";

    /// <summary>
    /// When service is not a string, an empty host array is returned without any network lookup.
    /// </summary>
    public static async Task<dynamic> Resolve(dynamic input)
    {
        string service = input.service as string;
        if (service != null)
        {
            return (await ZeroconfResolver.ResolveAsync(service)).ToArray();
        }
        return new IZeroconfHost[0];
    }

    /// <summary>
    /// Starting the service here means that asking for interfaces also begins answering queries,
    /// using whatever callbacks are installed at that moment.
    /// </summary>
    public static List<Tuple<NetworkInterface, MulticastServiceNet>> GetNics() {
        InitNetServices();
        return mdnsService.Nics;
    }

    /// <summary>
    /// Empty until Serve runs, so queries received before then produce no answers and no reply.
    /// </summary>
    static List<Action<NetworkInterface, Question, Message, bool>> responders = new List<Action<NetworkInterface, Question, Message, bool>>();
    /// <summary>
    /// The parameters shadow the static fields with the same names, and the callbacks capture the
    /// parameters, so each call's values stay bound to the callbacks it builds.
    /// </summary>
    public static void Serve(string hostname, string mac, string name, string pk, bool usePassword) {
        AirplayMDns.hostname = hostname;
        AirplayMDns.mac = mac;
        AirplayMDns.name = name;
        AirplayMDns.pk = pk;
        AirplayMDns.usePassword = usePassword;
        // The pw entry follows usePassword, and pk is appended as given, so a null pk yields an
        // entry that ends at the equals sign.
        raop_txtRecords = new List<string> {
            "txtvers=1",
            "ch=2",
            "cn=0,1,3",
            "et=0,3,5",
            "sv=false",
            "da=true",
            "sr=44100",
            "ss=16",
            usePassword ? pwdTrue : pwdFalse,
            "vn=3",
            "tp=UDP",
            "md=0,1,2",
            "vs=220.68",
            "sm=false",
            "ek=1",
            "sf=0x4",
            "am=Shairport,1",
            "pk=" + pk,
        };

        airplay_txtRecords = new List<string> {
            "rmodel=Android1,0",
            "srcvers=220.68",
            "deviceid=" + mac,
            "features=0x5A7FFFF7,0x1E",
            "model=AppleTV3,2",
            "flags=0x4",
            "pk=" + pk,
            "pi=b08f5a79-db29-4384-b456-a4784d9e6055",
            "vv=2",
        };

        // Removing non-word characters turns a mac such as aa:bb:cc:dd:ee:ff into aabbccddeeff,
        // which becomes the prefix of the RAOP instance name; a null mac gives an empty prefix.
        string pretty = System.Text.RegularExpressions.Regex.Replace(mac??"", @"\W", "").ToLowerInvariant();
        string airplayName = name + "." + airplaylocal;
        string raopName = pretty + "@" + name + "." + raoplocal;

        // Each callback receives the interface, one question, the response being built, and
        // whether non-matching records should be added as additional.
        responders = new List<Action<NetworkInterface, Question, Message, bool>> {
            //SRV raop
            (nic, question, m, addAsAdditional) => {
                // Without a mac, none of the service records are published; only the address
                // records below remain.
                if(mac == null)
                    return;
                SRVRecord srv = new SRVRecord {
                    Name = raopName,
                    Port = PORT_RAOP,
                    TTL = TimeSpan.FromMinutes(5),
                    Target = hostname + ".local"
                };
                // A record matches on exact name and on either its own type or ANY.
                if (srv.Name == question.Name
                    && (question.Type == DnsType.ANY
                    || question.Type == srv.Type))
                    m.Answers.Add(srv);
                else if(addAsAdditional)
                    m.AdditionalRecords.Add(srv);
            },

            //TXT raop
            (nic, question, m, addAsAdditional) => {
                if(mac == null)
                    return;
                TXTRecord txt = new TXTRecord {
                    Name = raopName,
                    TTL = TimeSpan.FromMinutes(5),
                    Strings = raop_txtRecords
                };
                if (txt.Name == question.Name
                    && (question.Type == DnsType.ANY
                    || question.Type == txt.Type))
                    m.Answers.Add(txt);
                else if(addAsAdditional)
                    m.AdditionalRecords.Add(txt);
            },

            //PTR raop
            (nic, question, m, addAsAdditional) => {
                if(mac == null)
                    return;
                PTRRecord ptr = new PTRRecord {
                    Name = raoplocal,
                    TTL = TimeSpan.FromMinutes(5),
                    DomainName = raopName
                };
                if (ptr.Name == question.Name
                    && (question.Type == DnsType.ANY
                    || question.Type == ptr.Type))
                    m.Answers.Add(ptr);
                else if(addAsAdditional)
                    m.AdditionalRecords.Add(ptr);
            },

            //SRV airplay
            (nic, question, m, addAsAdditional) => {
                if(mac == null)
                    return;
                SRVRecord srv = new SRVRecord {
                    Name = airplayName,
                    Port = PORT_AIRPLAY,
                    TTL = TimeSpan.FromMinutes(5),
                    Target = hostname + ".local"
                };
                if (srv.Name == question.Name
                    && (question.Type == DnsType.ANY
                    || question.Type == srv.Type))
                    m.Answers.Add(srv);
                else if(addAsAdditional)
                    m.AdditionalRecords.Add(srv);
            },

            //TXT airplay
            (nic, question, m, addAsAdditional) => {
                if(mac == null)
                    return;
                TXTRecord txt = new TXTRecord {
                    Name = airplayName,
                    TTL = TimeSpan.FromMinutes(5),
                    Strings = airplay_txtRecords
                };
                if (txt.Name == question.Name
                    && (question.Type == DnsType.ANY
                    || question.Type == txt.Type))
                    m.Answers.Add(txt);
                else if(addAsAdditional)
                    m.AdditionalRecords.Add(txt);
            },

            //PTR airplay
            (nic, question, m, addAsAdditional) => {
                if(mac == null)
                    return;
                PTRRecord ptr = new PTRRecord {
                    Name = airplaylocal,
                    TTL = TimeSpan.FromMinutes(5),
                    DomainName = airplayName
                };
                if (ptr.Name == question.Name
                    && (question.Type == DnsType.ANY
                    || question.Type == ptr.Type))
                    m.Answers.Add(ptr);
                else if(addAsAdditional)
                    m.AdditionalRecords.Add(ptr);
            },

            //A
            (nic, question, m, addAsAdditional) => {
                // One A record is built for each DNS-eligible IPv4 address of the interface the
                // query came in on, so each network sees the addresses it can reach. Only Windows
                // tells which addresses are DNS-eligible; elsewhere every address is.
                foreach(var ip in nic.GetIPProperties().UnicastAddresses) {
                    if((!OperatingSystem.IsWindows() || ip.IsDnsEligible) && ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) {
                        ARecord a = new ARecord {
                            Name = hostname + ".local",
                            Address = ip.Address
                        };
                        if (a.Name == question.Name
                            && (question.Type == DnsType.ANY
                            || question.Type == a.Type))
                            m.Answers.Add(a);
                        else if(addAsAdditional)
                            m.AdditionalRecords.Add(a);
                    }
                }
            },

            //AAAA
            (nic, question, m, addAsAdditional) => {
                // Unlike the A callback, this one produces AAAA records only when the question
                // asks for this host name, so they are never added as additional to other answers.
                if(question.Name != hostname + ".local")
                    return;
                foreach(var ip in nic.GetIPProperties().UnicastAddresses) {
                    if((!OperatingSystem.IsWindows() || ip.IsDnsEligible) && ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) {
                        AAAARecord aaaa = new AAAARecord {
                            Name = hostname + ".local",
                            Address = ip.Address
                        };
                        if (aaaa.Name == question.Name
                            && (question.Type == DnsType.ANY
                            || question.Type == aaaa.Type))
                            m.Answers.Add(aaaa);
                        else if(addAsAdditional)
                            m.AdditionalRecords.Add(aaaa);
                    }
                }
            },
        };

		// Calling this again does nothing once the service exists.
		InitNetServices();

        // This is a query for both service types rather than an announcement, and this code
        // attaches no handler for the answers it may get.
        Message m = new Message {
            Id = 1,
            Opcode = MessageOperation.Query,
            QR = false
        };

        m.Questions.Add(new Question { Name = raoplocal,        Class = DnsClass.IN, Type = DnsType.PTR });
        m.Questions.Add(new Question { Name = airplaylocal,        Class = DnsClass.IN, Type = DnsType.PTR });
        mdnsService.SendQuery(m);
    }

    static void InitNetServices() {
        if(mdnsService == null) {
            mdnsService = new MulticastServiceNets();
            // The handler reads the static responders list on every query, so callbacks installed by
            // a later Serve take effect without subscribing again.
            mdnsService.QueryReceived += (Message message, NetworkInterface nic) => {
                if (message.IsQuery) {
                    var response = message.CreateResponse();

                    message.Questions.ForEach(q => {
							responders.ForEach(item => {
								// Passing true puts every record that does not match this question
								// into the additional section.
								item(nic, q, response, true);
                            });
                        });

                    if (response.Answers.Any()) {
                        // Grouping by name plus type keeps only the first record of each group.
                        // This drops repeats produced by several questions, but it also means that
                        // with several IPv4 addresses only the first A record stays in the
                        // additional section.
                        var groups = response.AdditionalRecords
                                .GroupBy(rr => rr.Name + rr.Type.ToString())
                                .ToList();
                        response.AdditionalRecords.Clear();
                        groups.ForEach(g => response.AdditionalRecords.Add(g.First()));
                        mdnsService.SendAnswer(response, nic);
                    }
                }
            };
            // The handler is attached before Start, so queries that arrive right after startup are
            // already handled.
            mdnsService.Start();
        }
    }
}

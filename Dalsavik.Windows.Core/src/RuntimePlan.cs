/*
 * Turns a server-issued Xray configuration into a sing-box TUN configuration, plus a trimmed Xray
 * configuration when sing-box cannot speak the protocol itself. Build picks one outbound from the
 * issued JSON and checks its endpoint, transport and TLS options. Shadowsocks and Hysteria2 become
 * native sing-box outbounds; the remaining protocol runs in an Xray child that sing-box reaches
 * through a loopback SOCKS outbound. Route rules and DNS are then added. BindXrayToInterface is
 * meant to run after Build, because SanitizeStream removes every sockopt that arrives in the
 * issued stream settings.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalsavik.Windows.Core;
/// <summary>
/// Xray stays null when sing-box dials the server directly; Endpoint and Port are the server
/// address and port the plan routes around the tunnel.
/// </summary>
public sealed record RuntimePlan(JsonObject SingBox, JsonObject? Xray, IPAddress Endpoint, int Port)
{
/// <summary>
/// The caller supplies the server address, so the host named in the issued JSON is never used for
/// dialing; socksPort is the loopback port shared by the Xray inbound and the sing-box SOCKS
/// outbound.
/// </summary>
public static RuntimePlan Build(JsonNode issued,IPAddress address,int socksPort,bool localDirect,bool russianDirect=false,bool chinaDirect=false){
 // The address must be IPv4 and not loopback, and "ok" must be true.
 if(!JsonFields.Bool(issued,"ok")||address.AddressFamily!=AddressFamily.InterNetwork||IPAddress.IsLoopback(address))throw new InvalidDataException("invalid_runtime_endpoint");
 string xrayText=JsonFields.String(issued,"xray_json")??throw new InvalidDataException("configuration_missing");
 // The limit counts UTF-16 characters, so 1,048,576 characters pass and one more is rejected
 // before parsing.
 if(xrayText.Length>1024*1024)throw new InvalidDataException("configuration_too_large");
 JsonNode issuedXray=JsonNode.Parse(xrayText)??throw new InvalidDataException("configuration_invalid");
 // An outbound tagged "proxy" wins; otherwise the first outbound object is taken.
 JsonObject selected=JsonFields.Array(issuedXray,"outbounds").OfType<JsonObject>().FirstOrDefault(x=>JsonFields.String(x,"tag")=="proxy")??JsonFields.Array(issuedXray,"outbounds").OfType<JsonObject>().FirstOrDefault()??throw new InvalidDataException("proxy_missing");
 string type=JsonFields.String(selected,"protocol")??"";
 JsonNode settingsNode=selected["settings"]??throw new InvalidDataException("proxy_settings_missing");
 JsonNode? stream=selected["streamSettings"];
 // VLESS keeps its servers under "vnext", the other protocols under "servers"; only the first
 // entry is used.
 JsonObject endpoint=JsonFields.Array(settingsNode,type=="vless"?"vnext":"servers").OfType<JsonObject>().FirstOrDefault()??throw new InvalidDataException("endpoint_missing");
 // For example, 443 passes, while 0 or 70000 is rejected.
 int port=(int)JsonFields.Long(endpoint,"port");if(port<1||port>65535)throw new InvalidDataException("invalid_port");
 JsonObject? xrayJson=null;
 JsonObject outbound;
 if(type=="shadowsocks"){
   // With no network value the transport is tcp; "raw" is accepted here as well.
   string network=JsonFields.String(stream,"network")??"tcp";if(network is not("tcp"or"raw"or"ws"))throw new InvalidDataException("unsupported_transport");
   string cipher=JsonFields.String(endpoint,"method")??throw new InvalidDataException("cipher_missing");if(cipher=="none")throw new InvalidDataException("insecure_cipher_not_allowed");
   outbound=new JsonObject{["type"]="shadowsocks",["tag"]="proxy",["server"]=address.ToString(),["server_port"]=port,["method"]=cipher,["password"]=JsonFields.String(endpoint,"password")};
   if(network=="ws"){
     string security=JsonFields.String(stream,"security")??"none";if(security is not("tls"or"none")||stream!=null&&JsonFields.Bool(stream["tlsSettings"],"allowInsecure"))throw new InvalidDataException("insecure_tls_not_allowed");
     // SNI falls back from tlsSettings.serverName to the issued server's sni, then to the endpoint
     // address; the Host header falls back to that SNI, and the path to "/ws".
     var ws=stream?["wsSettings"];string? sni=stream==null?null:JsonFields.String(stream["tlsSettings"],"serverName");sni??=JsonFields.String(issued["server"],"sni")??JsonFields.String(endpoint,"address");string host=(ws==null?null:JsonFields.String(ws["headers"],"Host"))??sni!;string path=JsonFields.String(ws,"path")??"/ws";
     // For example, with security none, host "h" and path "/ws", the options become
     // "mode=websocket;host=h;path=/ws"; with tls, "tls" and "sni=..." are added.
     var parts=new System.Collections.Generic.List<string>{"mode=websocket"};if(security=="tls")parts.Add("tls");parts.Add($"host={CheckPluginOption(host)}");parts.Add($"path={CheckPluginOption(path)}");if(security=="tls")parts.Add($"sni={CheckPluginOption(sni!)}");
     outbound["plugin"]="v2ray-plugin";outbound["plugin_opts"]=string.Join(';',parts);outbound["network"]="tcp";
   }
 }else if(type is "hysteria2" or "hy2"){
   JsonNode? tls=stream?["tlsSettings"];if(JsonFields.Bool(tls,"allowInsecure"))throw new InvalidDataException("insecure_tls_not_allowed");
   // Unlike the websocket case, the issued server's sni is preferred here over
   // tlsSettings.serverName.
   outbound=new JsonObject{["type"]="hysteria2",["tag"]="proxy",["server"]=address.ToString(),["server_port"]=port,["password"]=JsonFields.String(endpoint,"password"),["tls"]=new JsonObject{["enabled"]=true,["server_name"]=JsonFields.String(issued["server"],"sni")??JsonFields.String(tls,"serverName")}};
   if(endpoint["obfs"] is JsonObject obfs){if(JsonFields.String(obfs,"type")!="salamander")throw new InvalidDataException("unsupported_obfuscation");outbound["obfs"]=new JsonObject{["type"]="salamander",["password"]=JsonFields.String(obfs,"password")};}
 }else if(type is "vless" or "shadowsocks"){
   // This branch builds the Xray child, so insecure TLS is refused for both TLS and REALITY
   // settings.
   if(JsonFields.Bool(stream?["tlsSettings"],"allowInsecure")||JsonFields.Bool(stream?["realitySettings"],"allowInsecure"))throw new InvalidDataException("insecure_tls_not_allowed");
   string network=JsonFields.String(stream,"network")??"tcp";if(network=="raw")network="tcp";if(network is not("tcp"or"ws"or"xhttp"))throw new InvalidDataException("unsupported_transport");
   // These edits change the parsed settings before the deep clone below, so the clone carries the
   // caller's address and the users without flow.
   endpoint["address"]=address.ToString();if(type=="vless"&&network!="tcp")foreach(JsonObject user in JsonFields.Array(endpoint,"users").OfType<JsonObject>())user.Remove("flow");
   // Keep only the selected proxy outbound. Local-network DIRECT policy is
   // represented by the sing-box route rules below.
   var withoutSockopt=new JsonObject{["tag"]="proxy",["protocol"]=type,["settings"]=settingsNode.DeepClone()};
   // The stream is rebuilt from allowed keys rather than copied, so local file, key-log and socket
   // options do not reach the child.
   if(stream!=null)withoutSockopt["streamSettings"]=SanitizeStream(stream);
   xrayJson=new JsonObject{["log"]=new JsonObject{["loglevel"]="none"},["inbounds"]=new JsonArray(new JsonObject{["tag"]="local",["listen"]="127.0.0.1",["port"]=socksPort,["protocol"]="socks",["settings"]=new JsonObject{["auth"]="noauth",["udp"]=true}}),["outbounds"]=new JsonArray(withoutSockopt)};
   // sing-box hands proxied traffic to the Xray SOCKS inbound on the same port.
   outbound=new JsonObject{["type"]="socks",["tag"]="proxy",["server"]="127.0.0.1",["server_port"]=socksPort,["version"]="5"};
 }else throw new InvalidDataException("unsupported_protocol");
 // sing-box checks rules in order: DNS is hijacked first, traffic to the server's own address and
 // port leaves directly so it does not loop through the tunnel, and IPv6 is rejected.
 JsonArray routeRules=new JsonArray(new JsonObject{["port"]=53,["action"]="hijack-dns"},new JsonObject{["protocol"]="dns",["action"]="hijack-dns"},new JsonObject{["ip_cidr"]=new JsonArray($"{address}/32"),["port"]=new JsonArray(port),["action"]="route",["outbound"]="direct"},new JsonObject{["ip_version"]=6,["action"]="reject"});
 // Sniffing goes first so the domain-suffix rules added below have a domain to match.
 if(russianDirect||chinaDirect)routeRules.Insert(0,new JsonObject{["action"]="sniff",["timeout"]="300ms"});
 if(russianDirect)routeRules.Add(new JsonObject{["domain_suffix"]=new JsonArray(DirectRouting.RussianSuffixes.Select(x=>(JsonNode)x).ToArray()),["action"]="route",["outbound"]="direct"});
 if(chinaDirect)routeRules.Add(new JsonObject{["domain_suffix"]=new JsonArray(DirectRouting.ChinaServiceSuffixes.Select(x=>(JsonNode)x).ToArray()),["action"]="route",["outbound"]="direct"});
 // Rules added from here on sit after the IPv6 reject, so they only see IPv4 traffic.
 if(localDirect)routeRules.Add(new JsonObject{["ip_is_private"]=true,["action"]="route",["outbound"]="direct"});
 // Reject UDP/443 so browsers use the TCP/TLS path.
 if((type=="vless"&&(JsonFields.String(stream,"network")??"tcp")!="xhttp")||(type=="shadowsocks"&&JsonFields.String(stream,"network")=="ws"))routeRules.Add(new JsonObject{["network"]="udp",["port"]=443,["action"]="reject"});
 // DNS goes over HTTPS through the proxy with IPv4-only resolution; the TUN inbound takes over
 // routing with strict_route, and traffic no rule matches leaves through "proxy".
 var sing=new JsonObject{["log"]=new JsonObject{["level"]="error",["timestamp"]=false},["dns"]=new JsonObject{["servers"]=new JsonArray(new JsonObject{["type"]="https",["tag"]="secure-dns",["server"]="1.1.1.1",["detour"]="proxy",["tls"]=new JsonObject{["enabled"]=true,["server_name"]="cloudflare-dns.com"}}),["final"]="secure-dns",["strategy"]="ipv4_only"},["inbounds"]=new JsonArray(new JsonObject{["type"]="tun",["tag"]="tun-in",["interface_name"]="Dalsavik",["address"]=new JsonArray("172.30.77.1/30","fdfe:dcba:7777::1/126"),["mtu"]=1400,["auto_route"]=true,["strict_route"]=true,["stack"]="mixed"}),["outbounds"]=new JsonArray(outbound,new JsonObject{["type"]="direct",["tag"]="direct"}),["route"]=new JsonObject{["auto_detect_interface"]=true,["rules"]=routeRules,["final"]="proxy"}};
 return new RuntimePlan(sing,xrayJson,address,port);}
// Binding only the Xray child keeps its outbound socket from recursing
// through the TUN route.
public void BindXrayToInterface(string interfaceName){if(string.IsNullOrWhiteSpace(interfaceName)||interfaceName.Length>256||interfaceName.Any(char.IsControl))throw new InvalidDataException("invalid_outbound_interface");if(Xray is null)return;JsonNode outbound=Xray["outbounds"]![0]!;if(outbound["streamSettings"] is not JsonObject)outbound["streamSettings"]=new JsonObject();outbound["streamSettings"]!["sockopt"]=new JsonObject{["interface"]=interfaceName};}
/// <summary>
/// Removes the listed keys from this object and from every object nested in it, through arrays as
/// well.
/// </summary>
static void StripLocalOptions(JsonNode? node){if(node is JsonObject o){foreach(string name in new[]{"certificates","keyLog","masterKeyLog","downloadSettings","sockopt","dialerProxy","certificateFile","keyFile"})o.Remove(name);foreach(JsonNode? value in o.Select(p=>p.Value).Where(v=>v is not null).ToArray())StripLocalOptions(value);return;}if(node is JsonArray a)foreach(JsonNode? value in a.Where(v=>v is not null))StripLocalOptions(value);}
/// <summary>
/// Only the six listed keys are deep-cloned, so the issued node is left unchanged; certificate,
/// key-log and peer-name checks are then dropped from the TLS and REALITY blocks before the
/// recursive strip.
/// </summary>
static JsonObject SanitizeStream(JsonNode stream){var result=new JsonObject();foreach(string name in new[]{"network","security","tlsSettings","realitySettings","wsSettings","xhttpSettings"})if(stream[name]is not null)result[name]=stream[name]!.DeepClone();foreach(string settings in new[]{"tlsSettings","realitySettings"})if(result[settings] is JsonObject obj)foreach(string remove in new[]{"certificates","keyLog","masterKeyLog","verifyPeerCertByName","verifyPeerCertInNames"})obj.Remove(remove);StripLocalOptions(result);return result;}
// Reserved plugin delimiters and control characters are rejected, not escaped.
internal static string CheckPluginOption(string value) => string.IsNullOrWhiteSpace(value) || value.Any(c=>c==';'||char.IsControl(c)) ? throw new InvalidDataException("invalid_plugin_option") : value;
}

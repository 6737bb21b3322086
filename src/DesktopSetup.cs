/*
 * Writes a custom OpenAI-compatible provider into two desktop clients' config files. MergeZCode
 * edits an already parsed JSON root in place, using one of two layouts. PlanDsh reads a global
 * patch, a profile patch and a credentials YAML, and builds new texts for the last two without
 * writing anything. ApplyDsh takes lock files on both targets, applies the credential plan before
 * the config plan, and rolls the credentials back if the config write fails. ReadYaml rejects
 * tags, anchors, aliases, nesting deeper than 48 and multi-document input before loading.
 */
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.RepresentationModel;
using System.Text.Json.Nodes;
namespace BradeNia.AgentSetup;
internal static class DesktopSetup {
const string ProviderId="bradenia-agent-setup"; const string DshKeyRef="BRADENIA_AGENT_SETUP_API_KEY"; const string Masked=Setup.Mask;
/// <summary>
/// Falls back to config.json only when provider_config.json is absent and config.json exists.
/// Otherwise it returns the provider_config.json path even if that file is missing.
/// </summary>
internal static string ZCodePath(string home){var dir=Path.Combine(home,".zcode","v2");var provider=Path.Combine(dir,"provider_config.json");return !File.Exists(provider)&&File.Exists(Path.Combine(dir,"config.json"))?Path.Combine(dir,"config.json"):provider;}
internal static string DshHome(string home,string configured)=>ResolveHome(home,".dsh",configured);
internal static string BuddyPath(string home,string configured)=>Path.Combine(ResolveHome(home,".workbuddy",configured),"models.json");
/// <summary>
/// A blank configured value means the default folder under home, for example home C:\Users\a with
/// ".dsh" gives C:\Users\a\.dsh. A relative configured path throws instead of resolving against the
/// working directory.
/// </summary>
static string ResolveHome(string home,string defaultName,string configured){if(!string.IsNullOrWhiteSpace(configured)){if(!Path.IsPathFullyQualified(configured))throw new SetupException("检测到非绝对路径的客户端配置目录；未写入配置。");return configured;}return Path.Combine(home,defaultName);}
internal static string DshProfile(string home)=>Path.Combine(home,"profiles","desktop","cordis.patch.yml");
/// <summary>
/// Only the mask is shown here, never access.Key.
/// </summary>
internal static string Preview(Access access,ModelSelection selection)=>$"供应商：BradeNia\r\n协议：OpenAI Chat Completions\r\nBase URL：{access.OpenAiBase}\r\nKey：{Masked}\r\n"+$"首选模型：{selection.Default}\r\n写入所勾选的模型：\r\n{string.Join("\r\n",selection.Ids)}";
/// <summary>
/// A missing key gets a new empty object. An existing JSON null, array or scalar fails the cast and
/// throws.
/// </summary>
static JsonObject GetObject(JsonObject node,string key){if(!node.ContainsKey(key))node[key]=new JsonObject();return node[key] as JsonObject??throw InvalidZCode();}
static JsonArray GetArray(JsonObject node,string key){if(!node.ContainsKey(key))node[key]=new JsonArray();return node[key] as JsonArray??throw InvalidZCode();}
static SetupException InvalidZCode()=>new("ZCode 桌面配置格式与此版本助手不兼容；未修改文件。");
/// <summary>
/// Yields null for anything that is not a JSON string, including numbers and booleans.
/// </summary>
static string? ReadString(JsonNode? value)=>value is JsonValue v&&v.TryGetValue<string>(out var s)?s:null;
static JsonArray Ids(IEnumerable<string> ids)=>new(ids.Select(id=>JsonValue.Create(id)).ToArray());
/// <summary>
/// When masked is true the mask text is written in place of the real key. Non-personal mode writes
/// under provider.&lt;id&gt;; personal mode writes a schemaVersion 1 providerRules entry.
/// </summary>
internal static void MergeZCode(JsonObject root,Access access,ModelSelection selection,bool masked,bool personal){
 var key=masked?Masked:access.Key;
 if(!personal){
  var provider=GetObject(GetObject(root,"provider"),ProviderId);provider["name"]="BradeNia";provider["kind"]="openai-compatible";provider["source"]="custom";provider["enabled"]=true;
  var options=GetObject(provider,"options");options["baseURL"]=access.OpenAiBase;options["apiKey"]=key;options["apiKeyRequired"]=true;
  var models=GetObject(provider,"models");
  // ??= keeps a display name that is already set.
  foreach(var id in selection.Ids){var model=GetObject(models,id);model["name"]??=id;}
  // Selected ids come first in selection order, followed by the remaining existing models in their
  // old order. Selection [b,a] with existing {a,c,b} gives b,a,c. DeepClone is needed because a
  // JsonNode that still has a parent cannot be added to another object.
  var ordered=new JsonObject();foreach(var id in selection.Ids.Concat(models.Select(x=>x.Key)).Distinct(StringComparer.Ordinal))ordered[id]=models[id]?.DeepClone();
  provider["models"]=ordered;return;
 }
 // An existing schemaVersion must equal 1 exactly; other versions are refused.
 if(root.ContainsKey("schemaVersion")&&!JsonNode.DeepEquals(root["schemaVersion"],JsonValue.Create(1)))throw InvalidZCode();
 // These calls only ensure the two rule arrays exist, or throw if they are not arrays.
 root["schemaVersion"]=1;var config=GetObject(root,"config");var rules=GetObject(config,"modelConfigRules");GetArray(rules,"providerModelRules");GetArray(rules,"manualProviderModelRules");
 var providers=GetArray(GetObject(config,"providerConfigRules"),"providerRules");
 if(providers.Any(x=>x is not JsonObject))throw InvalidZCode();
 // A duplicate rule for this provider id is refused rather than guessed between.
 var matches=providers.OfType<JsonObject>().Where(x=>ReadString(x["providerId"])==ProviderId).ToArray();if(matches.Length>1)throw InvalidZCode();
 var rule=matches.SingleOrDefault()??new JsonObject{["providerId"]=ProviderId};if(matches.Length==0)providers.Add(rule);
 // Rules tied to a template are left alone.
 if(rule.ContainsKey("templateId"))throw InvalidZCode();rule["providerName"]="BradeNia";rule["enabled"]=true;
 var entry=GetObject(rule,"config");entry["group"]="standard-personal";
 var accessRule=GetObject(entry,"access");accessRule["type"]="api-key";accessRule["apiKey"]=key;
 var api=GetObject(entry,"api");api["type"]="openai-chat-completions";api["baseUrl"]=access.OpenAiBase;
 var existing=GetArray(entry,"personalModelIds");if(existing.Any(x=>ReadString(x)==null))throw InvalidZCode();var owned=selection.Ids.Concat(existing.Select(x=>ReadString(x)!)).Distinct(StringComparer.Ordinal).ToArray();
 entry["personalModelIds"]=Ids(owned);entry["modelOrder"]=Ids(owned);
 config["defaultModelSelection"]=new JsonObject{["providerId"]=ProviderId,["modelId"]=selection.Default};
}
/// <summary>
/// Refuses when the global patch gives the plugin a config key, because that key would override the
/// profile.
/// </summary>
internal static (ConfigPlan Credential,ConfigPlan Config) PlanDsh(string home,Access access,ModelSelection selection){
 var credPath=Path.Combine(home,".credentials.yaml");var configPath=DshProfile(home);var globalPatch=Path.Combine(home,"cordis.patch.yml");
 try{
  var globalDoc=ReadYaml(ConfigPlan.Read(globalPatch),new YamlSequenceNode());
  var globalPlugin=FindPlugin(globalDoc);if(globalPlugin!=null&&globalPlugin.Children.ContainsKey(Scalar("config")))throw new SetupException("DeepSeek Harness 的全局配置会覆盖桌面供应商；为避免误改，未写入文件。");
  var oldConfig=ConfigPlan.Read(configPath);var doc=ReadYaml(oldConfig,new YamlSequenceNode());if(doc is not YamlSequenceNode entries)throw InvalidYaml();
  // The Contains check keeps an existing plugin entry from being appended twice.
  var plugin=FindPlugin(entries)??new YamlMappingNode{{"id","llm-pi-ai"}};if(!entries.Children.Contains(plugin))entries.Add(plugin);
  if(Get(plugin,"disabled") is YamlScalarNode disabled&&disabled.Value=="true")throw new SetupException("DeepSeek Harness 的自定义供应商插件已禁用；未写入文件。");
  // A non-empty provider with this id is only reused when its apiKeyEnv already equals DshKeyRef;
  // any other entry aborts.
  var provider=Map(Map(Map(plugin,"config"),"providers"),ProviderId);if(provider.Children.Count!=0&&(Get(provider,"apiKeyEnv") as YamlScalarNode)?.Value!=DshKeyRef)throw new SetupException("DeepSeek Harness 已存在同名供应商；为避免覆盖，未写入文件。");
  // The config holds only the reference name. The real key is stored under refs in the credentials
  // file.
  provider.Children[Scalar("displayName")]=Scalar("BradeNia");provider.Children[Scalar("apiKeyEnv")]=Scalar(DshKeyRef);provider.Children[Scalar("api")]=Scalar("openai-completions");
  provider.Children[Scalar("baseURL")]=Scalar(access.OpenAiBase);var compat=Map(provider,"compat");compat.Children[Scalar("supportsDeveloperRole")]=Scalar("false");compat.Children[Scalar("maxTokensField")]=Scalar("max_tokens");
  var models=Get(provider,"models")??new YamlSequenceNode();if(models is not YamlSequenceNode list)throw InvalidYaml();
  var byId=new Dictionary<string,YamlMappingNode>(StringComparer.Ordinal);
  // Every existing model must be a mapping with a non-empty scalar id, and ids must be unique.
  foreach(var child in list.Children){if(child is not YamlMappingNode m||Get(m,"id") is not YamlScalarNode { Value: { Length: >0} id }||!byId.TryAdd(id,m))throw InvalidYaml();}
  // TryAdd leaves existing model mappings untouched and creates id/name entries only for new ids.
  foreach(var id in selection.Ids)byId.TryAdd(id,new YamlMappingNode{{"id",Scalar(id)},{"name",Scalar(id)}});
  provider.Children[Scalar("models")]=new YamlSequenceNode(selection.Ids.Concat(byId.Keys).Distinct(StringComparer.Ordinal).Select(id=>byId[id]));
  // An empty credentials file starts as version 1 with empty records. Any version other than "1"
  // is refused.
  var oldCred=ConfigPlan.Read(credPath);var credDoc=ReadYaml(oldCred,new YamlMappingNode{{"version","1"},{"records",new YamlMappingNode()}});if(credDoc is not YamlMappingNode credentials||Get(credentials,"version") is not YamlScalarNode v||v.Value!="1")throw InvalidYaml();
  Map(credentials,"refs").Children[Scalar(DshKeyRef)]=Scalar(access.Key);
  return(ConfigPlan.FromText(credPath,oldCred,Serialize(credDoc)),ConfigPlan.FromText(configPath,oldConfig,Serialize(doc)));
 }catch(Exception ex) when(ex is YamlException or System.Text.DecoderFallbackException or ArgumentException){throw InvalidYaml();}
}
/// <summary>
/// The lock is a sibling file created with CreateNew, so a second acquirer fails while it exists.
/// Disposing deletes it.
/// </summary>
sealed class DshLock:IDisposable{
 readonly string path;
 public DshLock(string path)=>this.path=path;
 internal static DshLock Acquire(string target){
  Directory.CreateDirectory(Path.GetDirectoryName(target)!);var lockPath=target+".lock";FileStream stream;
  // Only an IOException while the lock file exists becomes the "busy" message; other I/O errors
  // propagate.
  try{stream=new FileStream(lockPath,FileMode.CreateNew,FileAccess.Write,FileShare.None);}catch(IOException) when(File.Exists(lockPath)){throw new SetupException("DeepSeek Harness 正在写入配置，请完全退出后重试。");}
  // If writing the process id fails, the lock file is removed before rethrowing.
  var result=new DshLock(lockPath);try{using(stream)using(var writer=new StreamWriter(stream))writer.WriteLine(Environment.ProcessId);}catch{result.Dispose();throw;}
  return result;
 }
 public void Dispose()=>File.Delete(path);
}
/// <summary>
/// Planning runs inside both locks, so it reads the files as they are being replaced. Unchanged is
/// true only when both plans are unchanged, and null backups are dropped.
/// </summary>
internal static(bool Unchanged,string[] Backups)ApplyDsh(string home,Access access,ModelSelection selection){
 using(DshLock.Acquire(DshProfile(home))) using(DshLock.Acquire(Path.Combine(home,".credentials.yaml"))){
  var (credential,config)=PlanDsh(home,access,selection);var credentialBackup=credential.Apply();try{
   var configBackup=config.Apply();return(config.IsUnchanged&&credential.IsUnchanged,new[]{configBackup,credentialBackup}.OfType<string>().ToArray());
  }catch(Exception ex) when(ex is IOException or SetupException or UnauthorizedAccessException){
   // A failed rollback is reported as its own error, pointing the user to the kept backup.
   try{credential.Rollback(credentialBackup);}catch(Exception rollback) when(rollback is IOException or SetupException or UnauthorizedAccessException){throw new SetupException("DeepSeek Harness 配置未完成，且凭据自动恢复失败。请保留备份并联系支持。");}
   throw;
  }
 }
}
static SetupException InvalidYaml()=>new("DeepSeek Harness 配置格式不受支持或含重复字段；未改写配置。");
static YamlScalarNode Scalar(string value)=>new(value);
static YamlNode? Get(YamlMappingNode node,string key)=>node.Children.TryGetValue(Scalar(key),out var value)?value:null;
/// <summary>
/// An absent key, or a null-like scalar (null, "", "null", "~"), is replaced by a new mapping. Any
/// other existing value is refused.
/// </summary>
static YamlMappingNode Map(YamlMappingNode node,string key){var value=Get(node,key);if(value is YamlMappingNode map)return map;if(value!=null&&(value is not YamlScalarNode s||(s.Value!=null&&s.Value!=""&&s.Value!="null"&&s.Value!="~")))throw InvalidYaml();var created=new YamlMappingNode();node.Children[Scalar(key)]=created;return created;}
/// <summary>
/// The root must be a sequence, and more than one llm-pi-ai entry is refused.
/// </summary>
static YamlMappingNode? FindPlugin(YamlNode root){if(root is not YamlSequenceNode seq)throw InvalidYaml();var matches=seq.Children.OfType<YamlMappingNode>().Where(entry=>Get(entry,"id") is YamlScalarNode id&&id.Value=="llm-pi-ai").ToArray();if(matches.Length>1)throw InvalidYaml();return matches.SingleOrDefault();}
static YamlNode ReadYaml(byte[] bytes,YamlNode empty){
 var text=ConfigPlan.ReadText(bytes);if(string.IsNullOrWhiteSpace(text))return empty;
 var parser=new Parser(new StringReader(text));int depth=0;
 // Depth counts open mappings and sequences, so the 49th nested level aborts before loading.
 while(parser.MoveNext()){if(parser.Current is AnchorAlias||parser.Current is NodeEvent{Tag.IsEmpty:false}or NodeEvent{Anchor.IsEmpty:false})throw InvalidYaml();if(parser.Current is MappingStart or SequenceStart&&++depth>48)throw InvalidYaml();if(parser.Current is MappingEnd or SequenceEnd)depth--;}
 var stream=new YamlStream();stream.Load(new StringReader(text));if(stream.Documents.Count!=1)throw InvalidYaml();return stream.Documents[0].RootNode;
}
/// <summary>
/// Uses LF line endings and false for assignAnchors, so the saved text contains no anchors.
/// </summary>
static string Serialize(YamlNode root){var writer=new StringWriter{NewLine="\n"};new YamlStream(new YamlDocument(root)).Save(writer,false);return writer.ToString();}
}

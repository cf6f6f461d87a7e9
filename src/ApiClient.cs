/*
 * Wraps one HttpClient that has a fixed server base address, a 30-second timeout and a JSON Accept
 * header. Configuration fetches the server settings and throws unless they pass its checks. Send
 * posts a queued operation and returns the status with the parsed body. Both read their responses
 * through ReadSmall, which caps the body size.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace AlnoRio.Inventario;
internal sealed class ApiClient:IDisposable
{
 private readonly HttpClient client;
 /// <summary>
 /// Redirects are turned off only for the default handler; a handler passed in is used as given.
 /// </summary>
 internal ApiClient(HttpMessageHandler?handler=null){client=new(handler??new HttpClientHandler{AllowAutoRedirect=false}){BaseAddress=new Uri(Protocol.Server),Timeout=TimeSpan.FromSeconds(30)};client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));}
 /// <summary>
 /// Throws unless the status is exactly 200, schema_version is 1, registrations_open is true and
 /// academic_year is four digits, a hyphen and four digits.
 /// </summary>
 internal async Task<JsonObject>Configuration(CancellationToken cancellationToken){using var response=await client.GetAsync("/api/v1/configuration",HttpCompletionOption.ResponseHeadersRead,cancellationToken);if(response.StatusCode!=HttpStatusCode.OK)throw new HttpRequestException("Configuración no disponible.");var body=JsonNode.Parse(await ReadSmall(response,cancellationToken))!.AsObject();if(body["schema_version"]?.GetValue<int>()!=1||body["registrations_open"]?.GetValue<bool>()!=true)throw new InvalidDataException("Las altas no están disponibles.");string?year=body["academic_year"]?.GetValue<string>();if(year is null||!Regex.IsMatch(year,@"^\d{4}-\d{4}$"))throw new InvalidDataException("Curso escolar no configurado.");return body;}
 internal async Task<ApiResult>Send(PendingOperation operation,string?secret,CancellationToken token){using var request=new HttpRequestMessage(HttpMethod.Post,operation.Path);
// Every request carries the operation's Idempotency-Key; a bearer token is attached only for
// non-registration operations.
request.Headers.Add("Idempotency-Key",operation.Key);if(!operation.Registration)request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",secret);
request.Content=new StringContent(operation.Body,Encoding.UTF8,"application/json");
// Non-success statuses are returned to the caller, not thrown; when their body is not a JSON object,
// with an empty one.
using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token);var text=await ReadSmall(response,token);JsonObject body;
// A body that is not JSON still throws when the status is a success.
try{body=JsonNode.Parse(text)!.AsObject();}catch(Exception)when(!response.IsSuccessStatusCode){body=new();}
return new((int)response.StatusCode,body);
}
 /// <summary>
 /// Reads in 4096-byte chunks and throws once the total would pass 65536 bytes, so a body of
 /// exactly 65536 bytes is accepted and one more byte fails.
 /// </summary>
 private static async Task<string>ReadSmall(HttpResponseMessage response,CancellationToken token){using var stream=await response.Content.ReadAsStreamAsync(token);using var output=new MemoryStream();byte[]buffer=new byte[4096];int count;
while((count=await stream.ReadAsync(buffer,token))!=0){if(output.Length+count>65536)throw new InvalidDataException("Respuesta demasiado grande.");output.Write(buffer,0,count);}return Encoding.UTF8.GetString(output.ToArray());}
 public void Dispose()=>client.Dispose();
}
internal sealed record ApiResult(int Status,JsonObject Body);

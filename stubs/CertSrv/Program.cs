// STAND-IN: not a certificate authority. It stands in for the Web Enrollment endpoint of an
// AD Certificate Services CA so that validateAdcs --transport CertSrv can run on a machine without
// one. It listens on 127.0.0.1, answers GET /certsrv/ with 200 when the request carries HTTP Basic
// credentials equal to the user and password it was started with, 401 with a Basic challenge
// otherwise, and 404 for any other path. Nothing else.
//
// Usage: dotnet run --project stubs/CertSrv -- PORT USER PASSWORD
using System.Net;
using System.Text;

if (args.Length != 3 || !int.TryParse(args[0], out var port))
{
  Console.Error.WriteLine("Usage: CertSrv PORT USER PASSWORD");
  return 2;
}

var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{args[1]}:{args[2]}"));
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"CertSrv stand-in listening on http://127.0.0.1:{port}/certsrv/");

while (true)
{
  var context = await listener.GetContextAsync();
  var request = context.Request;
  var response = context.Response;
  if (request.HttpMethod != "GET" || !string.Equals(request.Url?.AbsolutePath, "/certsrv/", StringComparison.OrdinalIgnoreCase))
  {
    response.StatusCode = 404;
  }
  else if (request.Headers["Authorization"] == expected)
  {
    response.StatusCode = 200;
  }
  else
  {
    response.StatusCode = 401;
    response.AddHeader("WWW-Authenticate", "Basic realm=\"certsrv\"");
  }
  Console.WriteLine($"{request.HttpMethod} {request.Url?.AbsolutePath} -> {response.StatusCode}");
  response.Close();
}

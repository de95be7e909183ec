// Stand-in for the transformation service, which can't be had here: applies maps/{MapName}.xslt.
#:sdk Microsoft.NET.Sdk.Web
#:property PublishAot=false
using System.Xml.Linq;
using System.Xml.Xsl;

var app = WebApplication.Create(args);
app.MapPost("/api/Transformation/Transform", async (HttpRequest request, string mapName) =>
{
    if (!request.Headers.ContainsKey("Authorization"))
    {
        return Results.Unauthorized();
    }

    var map = new XslCompiledTransform();
    map.Load(Path.Combine("maps", mapName + ".xslt"));
    var input = await XDocument.LoadAsync(request.Body, LoadOptions.None, default);
    var output = new StringWriter();
    map.Transform(input.CreateReader(), null, output);
    var results = XElement.Parse($"<results>{output}</results>").Elements().ToList();
    if (results.Count == 1)
    {
        return Results.Text(results[0].ToString());
    }

    var multipart = new MultipartContent("mixed");
    results.ForEach(result => multipart.Add(new StringContent(result.ToString())));
    return Results.Bytes(await multipart.ReadAsByteArrayAsync(), multipart.Headers.ContentType?.ToString());
});
app.Run();

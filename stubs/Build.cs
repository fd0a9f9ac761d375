// Stand-in for src/WelveTro/Build.cs in the stand-in build (dotnet build src/WelveTro -c Stub): the same ManifestUrl,
// and the public half of stubs/publisher.xml, the stand-in key that signs only the channel of stubs/server.py.
namespace WelveTro { internal static class Build { public const string ManifestUrl="https://updates.example/channels/beta.json";
 /// <summary>
 /// RSA public key in XML form, used by every Engine to check manifest signatures.
 /// </summary>
 public const string PublicKey="<RSAKeyValue><Modulus>jadR0PQ0MKY2mbjKDt4ZnQtdifaJvXHa3DajXSip+RNPThPDB8E43vUemlX3HmBJRUTBgIAlt1W7Jm4WXzJ9KQ8IaX4b4krlotqdNg2TVeQORcQDj3593LtYrCUl//xY9hGsHWcDjsYrd3Q75XzBm6NpGO8gd6U6cMlLQeaH5eSqe6WZL4lrjMWJSC9j3E3etqF8rWxQ6cZWQsrq10Lv8rwvT/D74qQLM2TEKp1Sf+LPXUHcm8lgptVP4Hdx0y7bQ0YjNh5rg/1tC7i9G2M0n9pZyWTPeuF6wJU3mcDQ0ywVbVFp3l21qpAj96x9wj/WjgAcAw2KBDLQgfG3PuWlUw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";}}

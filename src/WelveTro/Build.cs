/*
 * Holds build-time constants: the default manifest location and the RSA public key that every
 * Engine receives.
 */
namespace WelveTro { internal static class Build { public const string ManifestUrl="https://updates.example/channels/beta.json";
 /// <summary>
 /// RSA public key in the XML form used by .NET RSA key import.
 /// </summary>
 public const string PublicKey="<RSAKeyValue><Modulus>34CbBfU0jpSxpBaRnS5SAR5T9z4z4suuBg1/0p4rLQ+Jq1So+GHoA9qwlPiJGkduQ0y3EWbBJCoa0iQJXNwH2gYrDMCYmS3m4Jc+PIrQhT+cudtNqRRG1VYxV5EXzlNiHpnI5v6cK5b416YSSY0OhFjG86vpvjyuWaiV99ANrGNX7mSX4Jtov0j1GUKaC4ZcEP7xg6sVOZlZv0kBoCVDKOX3kts4VboOcItN3tIXWv+ibCHG3PToGA/FDJ2XbXhbGLY7+R11lz+7LYxt38X1e/AnKeBIFp31keHyH3N4ZapBwPaikMGqR7GrEltZtuU/UqIzEMh7skYc+9Ar6qVTdw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";}}

// Stand-in for the VALNETEC server, for local runs and tests: it answers the account, Telegram
// link, licence, update and speed-test routes the client libraries call, on the address given
// with --urls (e.g. http://127.0.0.1:5080). --package FILE publishes FILE as the update package
// (a .json file is a rules package, anything else an installer); --package-version sets its
// version. The licence routes always refuse and no trial is ever granted.
using ValnetecServer;

var app = StandInServer.Build(args);
var publisher = app.Services.GetRequiredService<UpdatePublisher>();
// The update signing key lives only in this process; clients configure this public key.
Console.WriteLine("Открытый ключ подписи обновлений (ECDSA P-256):");
Console.WriteLine(publisher.PublicKeyPem);
Console.WriteLine(publisher.PackagePath is null
    ? "Пакет обновления не опубликован (--package не задан)."
    : $"Опубликован пакет {publisher.PackagePath} версии {publisher.Version}.");
await app.RunAsync();

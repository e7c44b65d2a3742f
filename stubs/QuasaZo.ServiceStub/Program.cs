// Stand-in for the hosted QuasaZo service (in memory, one unpaid tenant); not the real service.
using QuasaZo.ServiceStub;

var (app, _) = ServiceStubApp.Build(args);
app.Run();

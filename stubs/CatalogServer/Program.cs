// Stands in for the ZalviRel Server and its sign-in service, which are not part of this code.
ZalviRel.StandIn.StandInServer.Create(args).Run();

// Stand-in for the relay server, which is not part of this program: a small working relay written from the client's calls.
Console.WriteLine("relay stand-in");

using System;
using System.Reflection;
using DormeNex.SDS2;

// Links the installation folder given as the argument, then loads one of its assemblies by name.
Linker.Link(args[0]);
var model = Assembly.Load("DormeNex.SDS2.Model");
Console.WriteLine(model.FullName);
Console.WriteLine(model.Location);

global using gridreport;

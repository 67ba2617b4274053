/*
 * Serves a small HTML control page for a scanner over HTTP, using SimpleHttpServer routes that
 * startServer builds and runs on a background thread. Public fields hold what the pages show:
 * status text, the last sample name, the product and model file, parallel arrays of result names,
 * values, units, gH and nH, and the product list (PC values with mn labels). A GET to /Scan
 * carrying name and model query fields asks the MainWindow given to the constructor to scan, then
 * marks status as scanning and records the sample. POST /Scan triggers a scan with fixed
 * arguments. The root and /Status routes only read the fields and render them. Handlers run on the
 * server's thread, while other code may set the same public fields.
 */
using System;
using SimpleHttpServer;
using SimpleHttpServer.Models;
using System.Collections.Generic;
using System.Threading;


namespace Scanner
{
    /// <summary>
    /// Holds the page state and the route table; the thread field keeps only the listener started
    /// by the most recent startServer call.
    /// </summary>
    class HTTP
    {
        /// <summary>
        /// Window that receives scan requests through OnScanRemote; it is null after the
        /// parameterless constructor, so only an instance built with a window can serve the two
        /// Scan routes.
        /// </summary>
        MainWindow p;
        
        /// <summary>
        /// Leaves p null, so this instance suits only requests that never reach a route calling
        /// p.OnScanRemote.
        /// </summary>
        public HTTP()
        {

        }

        /// <summary>
        /// Keeps the window so that Scan requests can be forwarded to it.
        /// </summary>
        public HTTP(MainWindow m)
        {
            p=m;
          
        }
        /// <summary>
        /// Listener thread created in startServer; stopServer acts on it, so startServer must have
        /// run first.
        /// </summary>
        protected Thread thread = null;
        /// <summary>
        /// ename, erg, unit, gH and nH are parallel arrays indexed by result row; erg.Length sets
        /// how many rows are drawn, so every other array used by the chosen layout must be at least
        /// as long as erg.
        /// </summary>
        public string[] ename=null;
        public float[] erg = null;
        public string[] unit = null;
        public float[] gH = null;
        public float[] nH = null;
        /// <summary>
        /// Shown as an extra H row, and only when the model file name ends in .eqa.
        /// </summary>
        public float H = 0;
        /// <summary>
        /// Sample name recorded by GET /Scan; it is HTML-encoded wherever it goes into a page, both
        /// as the form's default value and in the Last sample row.
        /// </summary>
        public string sname = "";
        /// <summary>
        /// Product text shown on the status pages; no route in this class assigns it.
        /// </summary>
        public string lproduct = "";
        /// <summary>
        /// Model file name taken from the product list; its lowercased extension picks the results
        /// layout, with .eqa or .mlrmodels giving two columns and anything else giving five.
        /// </summary>
        public string lmodelfile = "";
        /// <summary>
        /// Starts as started. GET /Scan sets it to scanning, which shows red and hides the
        /// next-sample form; started shows green, and any other text appears in a plain cell.
        /// </summary>
        public string status = "started";
        public string command = "";
        /// <summary>
        /// Printed after the heading of every page.
        /// </summary>
        public string version = "";
        /// <summary>
        /// Option values for the product select; mn holds the label at the same index. mn must be
        /// at least as long as PC, and PC must be non-null whenever the form is drawn.
        /// </summary>
        public string[] PC = null;
        public string[] mn = null;
        /// <summary>
        /// Read only when startServer constructs the HttpServer, so a new value takes effect on the
        /// next startServer call.
        /// </summary>
        public int port = 88;

        /// <summary>
        /// Builds the route table, creates the HttpServer on port and runs its Listen method on a
        /// new thread. Returns true once the thread has started, and false if the constructor or
        /// the thread start throws. Exceptions raised later inside Listen happen on the new thread
        /// and never reach this try block.
        /// </summary>
        public bool startServer()
        {
            // Each route pairs a URL regular expression and an HTTP method with a callback that
            // returns a complete HTML page. The callbacks are lambdas over this instance, so they
            // read the fields at request time, not when the list is built.
            List<Route> routes = new List<Route>
                    {
                        new Route
                        {
                            Name = "Hello Handler",
                            UrlRegex = "^/$",
                            Method = "GET",
                            Callable = (HttpRequest request) => { 
                                // Root page: the status with a Read button and, when no scan is
                                // running, the next-sample form; it never shows the last sample or
                                // any results.
                                string v = "<html><body><h1>Blue Scanner, HTTP Server</h1>\nversion " + version + "<br><br>\n";
                                v += "<table>\n<tr><th align='right'>Status: </th>";
                                // The Read button posts to /Status, which is why a POST route for
                                // /Status exists beside the GET one.
                                v += "<form method=post action=/Status>\n";
                                // Status colouring: scanning is red, started is green, and any
                                // other value, for example done, appears uncoloured.
                                if (status == "scanning") v += "<td style=\"color:red;\"> " + status + "</td>\n";
                                else if (status == "started") v += "<td style=\"color:green;\"> " + status + "</td>\n";
                                else v += "<td>" + status + "</td>";
                                v += "<td><input type=submit name=bar value=\"Read\">\n";
                                v += "</form>\n";
                                v += "</td></tr>\n";
                                v += "<tr><td><br></td></tr>\n";
                                v += "<tr><th>Next sample:</th></tr><tr><td align='right'>";
                                // While status is scanning the form is left out, so this page
                                // cannot request another scan until status changes.
                                if (status != "scanning")
                                {
                                    // The form uses GET and lists name, then model, then the
                                    // submit button named bar, so the browser requests
                                    // /Scan?name=...&model=...&bar=Scan, the exact order the GET
                                    // /Scan regex expects.
                                    v += "<form method=get action=/Scan>\n<label>Name:</td><td><input type=text name=name value=\"" + System.Net.WebUtility.HtmlEncode(sname) + "\">\n</label></td></tr>\n<tr><td align='right'><label>Product:</td><td><select name=model>";

                                    // One option per product code, labelled with the mn entry at
                                    // the same index.
                                    for (int i = 0; i < PC.Length; i++)
                                    {
                                        v += "<option value=\"" + PC[i] + "\">" + mn[i] + "</option>";
                                    }

                                    v += "</select></label></td>\n";
                                    v += "<td><input type=submit name=bar value=\"Scan\">\n</form>\n";
                                }
                                v += "</td></tr>\n";
                                v += "</table>";
                                // Local time, formatted with the current culture.
                                v += "<br>Current Time: " + DateTime.Now.ToString() + "\n";

                                return new HttpResponse()
                                {
                                    ContentAsUTF8 = v,
                                    ReasonPhrase = "OK",
                                    StatusCode = "200"
                                };
                            }
                        },
                        new Route
                        {
                            UrlRegex = "^/Scan$",
                            Method = "POST",
                            Callable = (HttpRequest request) => {
                                 
                                // POST /Scan forwards a scan with empty name arguments and model
                                // 0. Unlike GET /Scan it leaves status, sname and lmodelfile
                                // unchanged, so the status pages keep showing the previous values.
                                p.OnScanRemote("", "", "", "0");  
                                string v = "<html><body><h1>LORVAREN Scanner, HTTP Server</h1>version " + version + "\nCurrent Time: " + DateTime.Now.ToString() + "\nTaking a scan.\n<form method=post action=/Status>\n<input type=submit name=bar value=\"Read\">\n</form>\n" ;
                                    return new HttpResponse()
                                    {
                                        ContentAsUTF8 = v,
                                        ReasonPhrase = "OK",
                                        StatusCode = "200"
                                    };
                            }
                        },
                        new Route
                        {
                            UrlRegex = @"^/Scan\?name=(\S+)\&model=(\S+)&bar",
                            Method = "GET",
                            Callable = (HttpRequest request) => {

                                // GET /Scan from the form: name and model are cut out of the raw
                                // URL by index arithmetic. Example: in
                                // /Scan?name=abc&model=P1&bar=Scan, name= is at 6, so name starts
                                // at 11 and runs to the first & at 14, a length of 3, giving abc;
                                // model= is at 15, so model starts at 21 and ends before &bar at
                                // 23, giving P1.
                                string u = request.Url;
                                // Cutting comes before UrlDecode because an & inside an encoded
                                // value arrives as %26 and cannot be taken for the separator;
                                // decoding afterwards turns %26 back into & and + into a space.
                                // The anchored regex ensures name= comes first, so the first &
                                // ends the name.
                                string name=System.Net.WebUtility.UrlDecode(u.Substring(u.IndexOf("name=")+5, u.IndexOf("&")- u.IndexOf("name=")-5));
                                string model=System.Net.WebUtility.UrlDecode(u.Substring(u.IndexOf("model=")+6, u.IndexOf("&bar")- u.IndexOf("model=")-6));


                                // The window is told before any state changes; status and sname
                                // are updated only after OnScanRemote returns.
                                p.OnScanRemote(name, "", "",model);
                                status = "scanning";
                                sname = name;
                                // Records the mn label of the matching product code as the model
                                // file, but only while lmodelfile is empty; an unknown model code
                                // leaves it unchanged.
                                for (int i = 0; i < PC.Length; i++)
                                {
                                    // Example: with PC {P1, P2}, mn {a.eqa, b.mlrmodels} and
                                    // lmodelfile empty, model P2 sets lmodelfile to b.mlrmodels,
                                    // and a later scan with P1 keeps b.mlrmodels.
                                    if (PC[i] == model && lmodelfile=="") lmodelfile = mn[i];
                                }

                                string v = "<html><body><h1>Blue Scanner, HTTP Server</h1>\nversion " + version + "<br><br>\n";
                                v += "<table>\n<tr><th align='right'>Status: </th>";
                                v += "<form method=post action=/Status>\n";
                                if (status == "scanning") v += "<td style=\"color:red;\"> " + status + "</td>\n";
                                else if (status == "started") v += "<td style=\"color:green;\"> " + status + "</td>\n";
                                else v += "<td>" + status + "</td>";
                                v += "<td><input type=submit name=bar value=\"Read\">\n";
                                v += "</form>\n";
                                v += "</td></tr>\n";
                                v += "<tr><td><br></td></tr>\n";
                                v += "<tr><th>Next sample:</th></tr><tr><td align='right'>";
                                // status was set to scanning just above, so this branch is
                                // normally skipped in this response.
                                if (status != "scanning")
                                {
                                    v += "<form method=get action=/Scan>\n<label>Name:</td><td><input type=text name=name value=\"" + System.Net.WebUtility.HtmlEncode(sname) + "\">\n</label></td></tr>\n<tr><td align='right'><label>Product:</td><td><select name=model>";

                                    for (int i = 0; i < PC.Length; i++)
                                    {
                                        v += "<option value=\"" + PC[i] + "\">" + mn[i] + "</option>";
                                    }

                                    v += "</select></label></td>\n";
                                    v += "<td>>\n</form>\n";
                                }
                                v += "</td></tr>\n";
                                v += "<tr><td><br></td></tr>\n";
                                // Last sample, product and model file rows, followed by the
                                // results table when there are results.
                                v += "<tr><th align='right'>Last sample:</th><td>"+System.Net.WebUtility.HtmlEncode(sname)+"</td></tr>\n";
                                v += "<tr><th align='right'>Product:</th><td>" + lproduct + "</td></tr>\n";
                                v += "<tr><th align='right'>Model file:</th><td>" + lmodelfile + "</td></tr>\n";
                                v += "<tr><td><br></td></tr>\n";
                                // Results appear only when erg has at least one value; a null or
                                // empty erg gives the page without any results rows.
                                if (erg != null && erg.Length > 0)
                                {
                                    // Layout by lowercased extension: x.EQA or x.mlrmodels gives
                                    // Constituent and Value columns, and any other name, including
                                    // an empty lmodelfile, gives five columns that add Unit, gH
                                    // and nH.
                                    if (lmodelfile.ToLower().EndsWith(".eqa") || lmodelfile.ToLower().EndsWith(".mlrmodels"))
                                    {
                                        // A row of empty bordered header cells comes before the
                                        // titled header row.
                                        v += "<tr style=\"border-bottom:1px solid black;\"><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th></tr>";
                                        v += "<tr style=\"border-bottom:1px solid black;\"><th style=\"border-bottom:1px solid black;\">Constituent</th><th style=\"border-bottom:1px solid black;\">Value</th></tr>\n";
                                    }
                                    else
                                    {
                                        v += "<tr style=\"border-bottom:1px solid black;\"><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th></tr>";
                                        v += "<tr style=\"border-bottom:1px solid black;\"><th style=\"border-bottom:1px solid black;\">Constituent</th><th style=\"border-bottom:1px solid black;\">Unit</th><th style=\"border-bottom:1px solid black;\">Value</th><th style=\"border-bottom:1px solid black;\">gH</th><th style=\"border-bottom:1px solid black;\">nH</th></tr>\n";
                                    }
                                    // Only .eqa adds the single H row ahead of the per-constituent
                                    // rows. H and erg values use float.ToString with the current
                                    // culture, so the decimal separator follows the machine's
                                    // settings.
                                    if (lmodelfile.ToLower().EndsWith(".eqa")) v += "<tr><td>H</td><td>" + H.ToString() + "</td></tr>\n";
                                    // Row i uses ename[i] and erg[i], plus unit[i], gH[i] and
                                    // nH[i] in the five-column layout; the extension test is
                                    // repeated on every row and always gives the same answer as
                                    // the header choice.
                                    for (int i = 0; i < erg.Length; i++)
                                    {
                                        if (lmodelfile.ToLower().EndsWith(".eqa") || lmodelfile.ToLower().EndsWith(".mlrmodels")) v += "<tr><td>" + ename[i] + "</td><td>" + erg[i].ToString() + "</td></tr>\n";
                                        else v += "<tr><td>" + ename[i] + "</td><td>" + unit[i] + "</td><td>" + erg[i].ToString() + "</td><td>" + gH[i].ToString() + "</td><td>" + nH[i].ToString() + "</td></tr>\n";
                                    }
                                }
                                v += "</table>";
                                v += "<br>Current Time: " + DateTime.Now.ToString() + "\n";

                                return new HttpResponse()
                                {
                                    ContentAsUTF8 = v,
                                    ReasonPhrase = "OK",
                                    StatusCode = "200"
                                };
                            }
                        },
                        new Route
                        {
                            UrlRegex = @"^/Status$",
                            Method  = "GET",
                            Callable = (HttpRequest request) => {

                                // GET /Status builds the same page as the one after a scan, with
                                // status, the next-sample form when not scanning, last sample
                                // details and results, but it changes no state.
                                string v = "<html><body><h1>Blue Scanner, HTTP Server</h1>\nversion " + version + "<br><br>\n";
                                v += "<table>\n<tr><th align='right'>Status: </th>";
                                v += "<form method=post action=/Status>\n";
                                if (status == "scanning") v += "<td style=\"color:red;\"> " + status + "</td>\n";
                                else if (status == "started") v += "<td style=\"color:green;\"> " + status + "</td>\n";
                                else v += "<td>" + status + "</td>";
                                v += "<td><input type=submit name=bar value=\"Read\">\n";
                                v += "</form>\n";
                                v += "</td></tr>\n";
                                v += "<tr><td><br></td></tr>\n";
                                v += "<tr><th>Next sample:</th></tr><tr><td align='right'>";
                                if (status != "scanning")
                                {
                                    v += "<form method=get action=/Scan>\n<label>Name:</td><td><input type=text name=name value=\"" + System.Net.WebUtility.HtmlEncode(sname) + "\">\n</label></td></tr>\n<tr><td align='right'><label>Product:</td><td><select name=model>";

                                    for (int i = 0; i < PC.Length; i++)
                                    {
                                        v += "<option value=\"" + PC[i] + "\">" + mn[i] + "</option>";
                                    }

                                    v += "</select></label></td>\n";
                                    v += "<td><input type=submit name=bar value=\"Scan\">\n</form>\n";
                                }
                                v += "</td></tr>\n";
                                v += "<tr><td><br></td></tr>\n";
                                v += "<tr><th align='right'>Last sample:</th><td>" + System.Net.WebUtility.HtmlEncode(sname) + "</td></tr>\n";
                                v += "<tr><th align='right'>Product:</th><td>" + lproduct + "</td></tr>\n";
                                v += "<tr><th align='right'>Model file:</th><td>" + lmodelfile + "</td></tr>\n";
                                v += "<tr><td><br></td></tr>\n";
                                // Same results rules as after a scan: nothing when erg is null or
                                // empty, otherwise the layout chosen by the lmodelfile extension.
                                if (erg != null && erg.Length > 0)
                                {
                                    if (lmodelfile.ToLower().EndsWith(".eqa") || lmodelfile.ToLower().EndsWith(".mlrmodels"))
                                    {
                                        v += "<tr style=\"border-bottom:1px solid black;\"><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th></tr>";
                                        v += "<tr style=\"border-bottom:1px solid black;\"><th style=\"border-bottom:1px solid black;\">Constituent</th><th style=\"border-bottom:1px solid black;\">Value</th></tr>\n";
                                    }
                                    else
                                    {
                                        v += "<tr style=\"border-bottom:1px solid black;\"><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th></tr>";
                                        v += "<tr style=\"border-bottom:1px solid black;\"><th style=\"border-bottom:1px solid black;\">Constituent</th><th style=\"border-bottom:1px solid black;\">Unit</th><th style=\"border-bottom:1px solid black;\">Value</th><th style=\"border-bottom:1px solid black;\">gH</th><th style=\"border-bottom:1px solid black;\">nH</th></tr>\n";
                                    }
                                    if (lmodelfile.ToLower().EndsWith(".eqa")) v += "<tr><td>H</td><td>" + H.ToString() + "</td></tr>\n";
                                    for (int i = 0; i < erg.Length; i++)
                                    {
                                        if (lmodelfile.ToLower().EndsWith(".eqa") || lmodelfile.ToLower().EndsWith(".mlrmodels")) v += "<tr><td>" + ename[i] + "</td><td>" + erg[i].ToString() + "</td></tr>\n";
                                        else v += "<tr><td>" + ename[i] + "</td><td>" + unit[i] + "</td><td>" + erg[i].ToString() + "</td><td>" + gH[i].ToString() + "</td><td>" + nH[i].ToString() + "</td></tr>\n";
                                    }
                                }
                                v += "</table>";
                                v += "<br>Current Time: " + DateTime.Now.ToString() + "\n";

                            return new HttpResponse()
                                {
                                    ContentAsUTF8 = v,
                                    ReasonPhrase = "OK",
                                    StatusCode = "200"
                                };
                            }
                        },
                        new Route
                        {
                            UrlRegex = "^/Status$",
                            Method  = "POST",
                            Callable = (HttpRequest request) => {

                                // POST /Status answers the Read button with the same read-only
                                // page as GET /Status, built from the fields alone.
                                string u=request.Url;
                                string v = "<html><body><h1>Blue Scanner, HTTP Server</h1>\nversion " + version + "<br><br>\n";
                                v += "<table>\n<tr><th align='right'>Status: </th>";
                                v += "<form method=post action=/Status>\n";
                                if (status == "scanning") v += "<td style=\"color:red;\"> " + status + "</td>\n";
                                else if (status == "started") v += "<td style=\"color:green;\"> " + status + "</td>\n";
                                else v += "<td>" + status + "</td>";
                                v += "<td><input type=submit name=bar value=\"Read\">\n";
                                v += "</form>\n";
                                v += "</td></tr>\n";
                                v += "<tr><td><br></td></tr>\n";
                                v += "<tr><th>Next sample:</th></tr><tr><td align='right'>";
                                if (status != "scanning")
                                {
                                    v += "<form method=get action=/Scan>\n<label>Name:</td><td><input type=text name=name value=\"" + System.Net.WebUtility.HtmlEncode(sname) + "\">\n</label></td></tr>\n<tr><td align='right'><label>Product:</td><td><select name=model>";

                                    for (int i = 0; i < PC.Length; i++)
                                    {
                                        v += "<option value=\"" + PC[i] + "\">" + mn[i] + "</option>";
                                    }

                                    v += "</select></label></td>\n";
                                    v += "<td><input type=submit name=bar value=\"Scan\">\n</form>\n";
                                }
                                v += "</td></tr>\n";
                                v += "<tr><td><br></td></tr>\n";
                                v += "<tr><th align='right'>Last sample:</th><td>" + System.Net.WebUtility.HtmlEncode(sname) + "</td></tr>\n";
                                v += "<tr><th align='right'>Product:</th><td>" + lproduct + "</td></tr>\n";
                                v += "<tr><th align='right'>Model file:</th><td>" + lmodelfile + "</td></tr>\n";
                                v += "<tr><td><br></td></tr>\n";
                                // The results table follows the same erg and extension rules as in
                                // the other status routes.
                                if (erg != null && erg.Length > 0)
                                {
                                    if (lmodelfile.ToLower().EndsWith(".eqa") || lmodelfile.ToLower().EndsWith(".mlrmodels"))
                                    {
                                        v += "<tr style=\"border-bottom:1px solid black;\"><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th></tr>";
                                        v += "<tr style=\"border-bottom:1px solid black;\"><th style=\"border-bottom:1px solid black;\">Constituent</th><th style=\"border-bottom:1px solid black;\">Value</th></tr>\n";
                                    }
                                    else
                                    {
                                        v += "<tr style=\"border-bottom:1px solid black;\"><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th></tr>";
                                        v += "<tr style=\"border-bottom:1px solid black;\"><th style=\"border-bottom:1px solid black;\">Constituent</th><th style=\"border-bottom:1px solid black;\">Unit</th><th style=\"border-bottom:1px solid black;\">Value</th><th style=\"border-bottom:1px solid black;\">gH</th><th style=\"border-bottom:1px solid black;\">nH</th></tr>\n";
                                    }
                                    if (lmodelfile.ToLower().EndsWith(".eqa")) v += "<tr><td>H</td><td>" + H.ToString() + "</td></tr>\n";
                                    for (int i = 0; i < erg.Length; i++)
                                    {
                                        if (lmodelfile.ToLower().EndsWith(".eqa") || lmodelfile.ToLower().EndsWith(".mlrmodels")) v += "<tr><td>" + ename[i] + "</td><td>" + erg[i].ToString() + "</td></tr>\n";
                                        else v += "<tr><td>" + ename[i] + "</td><td>" + unit[i] + "</td><td>" + erg[i].ToString() + "</td><td>" + gH[i].ToString() + "</td><td>" + nH[i].ToString() + "</td></tr>\n";
                                    }
                                }
                                v += "</table>";
                                v += "<br>Current Time: " + DateTime.Now.ToString() + "\n";

                                return new HttpResponse()
                                {
                                    ContentAsUTF8 = v,
                                    ReasonPhrase = "OK",
                                    StatusCode = "200"
                                };
                            }
                        }
                    };

            // Declared outside the try so that construction and thread start share one failure
            // path.
            HttpServer httpServer;

            try
            {
                // port is read here; any exception from this constructor or from starting the
                // thread is caught below.
                httpServer = new HttpServer(port, routes);
                // Listen runs on its own thread, so the caller's thread carries on; the reference
                // is kept for stopServer.
                thread = new Thread(new ThreadStart(httpServer.Listen));
                thread.Start();
            }
            catch (Exception ex)
            {
                // The message is not passed on; the caller learns of a failure only through the
                // false result.
                string str=ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Suspends the listener thread that startServer started; thread is null until startServer
        /// has run.
        /// </summary>
        public void stopServer()
        {
            thread.Suspend();
        }

        /// <summary>
        /// Builds a page like the root route's: status, a Read button to /Status and, when not
        /// scanning, the next-sample form, with no results section.
        /// </summary>
        private HttpResponse test1(HttpRequest request)
        {
            string v = "<html><body><h1>Blue Scanner, HTTP Server</h1>\nversion "+version+"<br><br>\n";
            v += "<table>\n<tr><th align='right'>Status: </th>";
            v += "<form method=post action=/Status>\n";
            if (status == "scanning") v += "<td style=\"color:red;\"> " + status + "</td>\n";
            if (status == "started") v += "<td style=\"color:green;\"> " + status + "</td>\n";
            else v += "<td>" + status + "</td>";
            v += "<td><input type=submit name=bar value=\"Read\">\n";
            v += "</form>\n";
            v += "</td></tr>\n";
            v += "<tr><td><br></td></tr>\n";
            v += "<tr><th>Next sample:</th></tr><tr><td align='right'>";
            if (status != "scanning")
            {
                v += "<form method=get action=/Scan>\n<label>Name:</td><td><input type=text name=name value=\"" + System.Net.WebUtility.HtmlEncode(sname) + "\">\n</label></td></tr>\n<tr><td align='right'><label>Product:</td><td><select name=model>";

                for (int i = 0; i < PC.Length; i++)
                {
                    v += "<option value=\"" + PC[i] + "\">" + mn[i] + "</option>";
                }

                v += "</select></label></td>\n";
                v += "<td><input type=submit name=bar value=\"Scan\">\n</form>\n";
            }
            v += "</td></tr>\n";
            v += "</table>";
            v += "<br>Current Time: " + DateTime.Now.ToString()+"\n";

            return new HttpResponse()
            {
                ContentAsUTF8 = v,
                ReasonPhrase = "OK",
                StatusCode = "200"
            };
        }

        /// <summary>
        /// Behaves like the POST /Scan route: forwards a scan with model 0, returns a page with a
        /// Read button to /Status and changes no fields.
        /// </summary>
        private HttpResponse test2(HttpRequest request)
        {
            
            p.OnScanRemote("", "", "",  "0");
            
            string v="<html><body><h1>LORVAREN Scanner, HTTP Server</h1>version "+version+"\nCurrent Time: " + DateTime.Now.ToString() + 
                "\nTaking a scan.\n<form method=post action=/Status>\n<input type=submit name=bar value=\"Read\">\n</form>\n";
            return new HttpResponse()
            {
                ContentAsUTF8 = v,
                ReasonPhrase = "OK",
                StatusCode = "200"
            };
        }

        /// <summary>
        /// Follows the steps of the GET /Scan route with two differences: name and model are taken
        /// from the URL without UrlDecode, and sname is set only while it is still empty.
        /// </summary>
        private HttpResponse test3(HttpRequest request)
        {
            string u = request.Url;
            // With no regex in front of this method, the URL must contain name=, &, model= and
            // &bar in that order; otherwise IndexOf returns -1 or the length comes out negative,
            // and Substring throws ArgumentOutOfRangeException.
            string name = u.Substring(u.IndexOf("name=") + 5, u.IndexOf("&") - u.IndexOf("name=") - 5);
            string model = u.Substring(u.IndexOf("model=") + 6, u.IndexOf("&bar") - u.IndexOf("model=") - 6);


            p.OnScanRemote(name, "", "", model);
            status = "scanning";
            // A sample name that is already set is kept, so the Last sample row shows the first
            // name until sname is cleared.
            if (sname == "") sname = name;
            for (int i = 0; i < PC.Length; i++)
            {
                // Same first-fill rule for lmodelfile, but it matches the undecoded model text, so
                // a code containing a space, sent as +, does not match its PC entry.
                if (PC[i] == model && lmodelfile == "") lmodelfile = mn[i];
            }

            string v = "<html><body><h1>Blue Scanner, HTTP Server</h1>\nversion " + version + "<br><br>\n";
            v += "<table>\n<tr><th align='right'>Status: </th>";
            v += "<form method=post action=/Status>\n";
            if (status == "scanning") v += "<td style=\"color:red;\"> " + status + "</td>\n";
            if (status == "started") v += "<td style=\"color:green;\"> " + status + "</td>\n";
            else v += "<td>" + status + "</td>";
            v += "<td><input type=submit name=bar value=\"Read\">\n";
            v += "</form>\n";
            v += "</td></tr>\n";
            v += "<tr><td><br></td></tr>\n";
            v += "<tr><th>Next sample:</th></tr><tr><td align='right'>";
            if (status != "scanning")
            {
                v += "<form method=get action=/Scan>\n<label>Name:</td><td><input type=text name=name value=\"" + System.Net.WebUtility.HtmlEncode(sname) + "\">\n</label></td></tr>\n<tr><td align='right'><label>Product:</td><td><select name=model>";

                for (int i = 0; i < PC.Length; i++)
                {
                    v += "<option value=\"" + PC[i] + "\">" + mn[i] + "</option>";
                }

                v += "</select></label></td>\n";
                v += "<td>>\n</form>\n";
            }
            v += "</td></tr>\n";
            v += "<tr><td><br></td></tr>\n";
            v += "<tr><th align='right'>Last sample:</th><td>"+System.Net.WebUtility.HtmlEncode(sname)+"</td></tr>\n";
            v += "<tr><th align='right'>Product:</th><td>" + lproduct + "</td></tr>\n";
            v += "<tr><th align='right'>Model file:</th><td>" + lmodelfile + "</td></tr>\n";
            v += "<tr><td><br></td></tr>\n";
            // Same results table as the routes: skipped for a null or empty erg, two or five
            // columns by lmodelfile extension, and an H row only for .eqa.
            if (erg != null && erg.Length > 0)
            {
                if (lmodelfile.ToLower().EndsWith(".eqa") || lmodelfile.ToLower().EndsWith(".mlrmodels"))
                {
                    v += "<tr style=\"border-bottom:1px solid black;\"><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th></tr>";
                    v += "<tr style=\"border-bottom:1px solid black;\"><th style=\"border-bottom:1px solid black;\">Constituent</th><th style=\"border-bottom:1px solid black;\">Value</th></tr>\n";
                }
                else
                {
                    v += "<tr style=\"border-bottom:1px solid black;\"><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th></tr>";
                    v += "<tr style=\"border-bottom:1px solid black;\"><th style=\"border-bottom:1px solid black;\">Constituent</th><th style=\"border-bottom:1px solid black;\">Unit</th><th style=\"border-bottom:1px solid black;\">Value</th><th style=\"border-bottom:1px solid black;\">gH</th><th style=\"border-bottom:1px solid black;\">nH</th></tr>\n";
                }
                if (lmodelfile.ToLower().EndsWith(".eqa")) v += "<tr><td>H</td><td>" + H.ToString() + "</td></tr>\n";
                for (int i = 0; i < erg.Length; i++)
                {
                    if (lmodelfile.ToLower().EndsWith(".eqa") || lmodelfile.ToLower().EndsWith(".mlrmodels")) v += "<tr><td>" + ename[i] + "</td><td>" + erg[i].ToString() + "</td></tr>\n";
                    else v += "<tr><td>" + ename[i] + "</td><td>" + unit[i] + "</td><td>" + erg[i].ToString() + "</td><td>" + gH[i].ToString() + "</td><td>" + nH[i].ToString() + "</td></tr>\n";
                }
            }
            v += "</table>";
            v += "<br>Current Time: " + DateTime.Now.ToString() + "\n";

            return new HttpResponse()
            {
                ContentAsUTF8 = v,
                ReasonPhrase = "OK",
                StatusCode = "200"
            };
        }

        /// <summary>
        /// Builds the full status page the way GET /Status does; the output depends only on the
        /// fields, not on the request.
        /// </summary>
        private HttpResponse test5(HttpRequest request)
        {
            string u = request.Url;

            string v = "<html><body><h1>Blue Scanner, HTTP Server</h1>\nversion " + version + "<br><br>\n";
            v += "<table>\n<tr><th align='right'>Status: </th>";
            v += "<form method=post action=/Status>\n";
            if (status == "scanning") v += "<td style=\"color:red;\"> " + status + "</td>\n";
            if (status == "started") v += "<td style=\"color:green;\"> " + status + "</td>\n";
            else v += "<td>" + status + "</td>";
            v += "<td><input type=submit name=bar value=\"Read\">\n";
            v += "</form>\n";
            v += "</td></tr>\n";
            v += "<tr><td><br></td></tr>\n";
            v += "<tr><th>Next sample:</th></tr><tr><td align='right'>";
            if (status != "scanning")
            {
                v += "<form method=get action=/Scan>\n<label>Name:</td><td><input type=text name=name value=\"" + System.Net.WebUtility.HtmlEncode(sname) + "\">\n</label></td></tr>\n<tr><td align='right'><label>Product:</td><td><select name=model>";

                for (int i = 0; i < PC.Length; i++)
                {
                    v += "<option value=\"" + PC[i] + "\">" + mn[i] + "</option>";
                }

                v += "</select></label></td>\n";
                v += "<td><input type=submit name=bar value=\"Scan\">\n</form>\n";
            }
            v += "</td></tr>\n";
            v += "<tr><td><br></td></tr>\n";
            v += "<tr><th align='right'>Last sample:</th><td>" + System.Net.WebUtility.HtmlEncode(sname) + "</td></tr>\n";
            v += "<tr><th align='right'>Product:</th><td>" + lproduct + "</td></tr>\n";
            v += "<tr><th align='right'>Model file:</th><td>" + lmodelfile + "</td></tr>\n";
            v += "<tr><td><br></td></tr>\n";
            // Results appear only for a non-empty erg, and the extension of lmodelfile picks the
            // column set.
            if (erg != null && erg.Length > 0)
            {
                if (lmodelfile.ToLower().EndsWith(".eqa") || lmodelfile.ToLower().EndsWith(".mlrmodels"))
                {
                    v += "<tr style=\"border-bottom:1px solid black;\"><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th></tr>";
                    v += "<tr style=\"border-bottom:1px solid black;\"><th style=\"border-bottom:1px solid black;\">Constituent</th><th style=\"border-bottom:1px solid black;\">Value</th></tr>\n";
                }
                else
                {
                    v += "<tr style=\"border-bottom:1px solid black;\"><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th></tr>";
                    v += "<tr style=\"border-bottom:1px solid black;\"><th style=\"border-bottom:1px solid black;\">Constituent</th><th style=\"border-bottom:1px solid black;\">Unit</th><th style=\"border-bottom:1px solid black;\">Value</th><th style=\"border-bottom:1px solid black;\">gH</th><th style=\"border-bottom:1px solid black;\">nH</th></tr>\n";
                }
                if (lmodelfile.ToLower().EndsWith(".eqa")) v += "<tr><td>H</td><td>" + H.ToString() + "</td></tr>\n";
                for (int i = 0; i < erg.Length; i++)
                {
                    if (lmodelfile.ToLower().EndsWith(".eqa") || lmodelfile.ToLower().EndsWith(".mlrmodels")) v += "<tr><td>" + ename[i] + "</td><td>" + erg[i].ToString() + "</td></tr>\n";
                    else v += "<tr><td>" + ename[i] + "</td><td>" + unit[i] + "</td><td>" + erg[i].ToString() + "</td><td>" + gH[i].ToString() + "</td><td>" + nH[i].ToString() + "</td></tr>\n";
                }
            }
            v += "</table>";
            v += "<br>Current Time: " + DateTime.Now.ToString() + "\n";

            return new HttpResponse()
            {
                ContentAsUTF8 = v,
                ReasonPhrase = "OK",
                StatusCode = "200"
            };
        }
        /// <summary>
        /// Produces the same output as test5: the status page with last sample details and results,
        /// built from the fields alone.
        /// </summary>
        private HttpResponse test6(HttpRequest request)
        {
            string u = request.Url;

            string v = "<html><body><h1>Blue Scanner, HTTP Server</h1>\nversion " + version + "<br><br>\n";
            v += "<table>\n<tr><th align='right'>Status: </th>";
            v += "<form method=post action=/Status>\n";
            if (status == "scanning") v += "<td style=\"color:red;\"> " + status + "</td>\n";
            if (status == "started") v += "<td style=\"color:green;\"> " + status + "</td>\n";
            else v += "<td>" + status + "</td>";
            v += "<td><input type=submit name=bar value=\"Read\">\n";
            v += "</form>\n";
            v += "</td></tr>\n";
            v += "<tr><td><br></td></tr>\n";
            v += "<tr><th>Next sample:</th></tr><tr><td align='right'>";
            if (status != "scanning")
            {
                v += "<form method=get action=/Scan>\n<label>Name:</td><td><input type=text name=name value=\"" + System.Net.WebUtility.HtmlEncode(sname) + "\">\n</label></td></tr>\n<tr><td align='right'><label>Product:</td><td><select name=model>";

                for (int i = 0; i < PC.Length; i++)
                {
                    v += "<option value=\"" + PC[i] + "\">" + mn[i] + "</option>";
                }

                v += "</select></label></td>\n";
                v += "<td><input type=submit name=bar value=\"Scan\">\n</form>\n";
            }
            v += "</td></tr>\n";
            v += "<tr><td><br></td></tr>\n";
            v += "<tr><th align='right'>Last sample:</th><td>" + System.Net.WebUtility.HtmlEncode(sname) + "</td></tr>\n";
            v += "<tr><th align='right'>Product:</th><td>" + lproduct + "</td></tr>\n";
            v += "<tr><th align='right'>Model file:</th><td>" + lmodelfile + "</td></tr>\n";
            v += "<tr><td><br></td></tr>\n";
            // As in the other status pages, ename, unit, gH and nH are indexed up to erg.Length,
            // so each must be at least that long for its layout.
            if (erg != null && erg.Length > 0)
            {
                if (lmodelfile.ToLower().EndsWith(".eqa") || lmodelfile.ToLower().EndsWith(".mlrmodels"))
                {
                    v += "<tr style=\"border-bottom:1px solid black;\"><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th></tr>";
                    v += "<tr style=\"border-bottom:1px solid black;\"><th style=\"border-bottom:1px solid black;\">Constituent</th><th style=\"border-bottom:1px solid black;\">Value</th></tr>\n";
                }
                else
                {
                    v += "<tr style=\"border-bottom:1px solid black;\"><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th><th style=\"border-bottom:1px solid black;\"></th></tr>";
                    v += "<tr style=\"border-bottom:1px solid black;\"><th style=\"border-bottom:1px solid black;\">Constituent</th><th style=\"border-bottom:1px solid black;\">Unit</th><th style=\"border-bottom:1px solid black;\">Value</th><th style=\"border-bottom:1px solid black;\">gH</th><th style=\"border-bottom:1px solid black;\">nH</th></tr>\n";
                }
                // The H row is added only for .eqa model files, ahead of the per-constituent rows.
                if (lmodelfile.ToLower().EndsWith(".eqa")) v += "<tr><td>H</td><td>" + H.ToString() + "</td></tr>\n";
                for (int i = 0; i < erg.Length; i++)
                {
                    if (lmodelfile.ToLower().EndsWith(".eqa") || lmodelfile.ToLower().EndsWith(".mlrmodels")) v += "<tr><td>" + ename[i] + "</td><td>" + erg[i].ToString() + "</td></tr>\n";
                    else v += "<tr><td>" + ename[i] + "</td><td>" + unit[i] + "</td><td>" + erg[i].ToString() + "</td><td>" + gH[i].ToString() + "</td><td>" + nH[i].ToString() + "</td></tr>\n";
                }
            }
            v += "</table>";
            v += "<br>Current Time: " + DateTime.Now.ToString() + "\n";

            return new HttpResponse()
            {
                ContentAsUTF8 = v,
                ReasonPhrase = "OK",
                StatusCode = "200"
            };
        }
    }
}

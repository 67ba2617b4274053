// Stand-in for the OPC UA server program the scanner publishes to (see README): a node-opcua server on loopback
// whose address space holds the 1:-named folders and variables the client browses below Objects (Organizes only).
// Usage: node server.js [port] [constituents]   (defaults 34246 and 20)
const { OPCUAServer, DataType, Variant, VariantArrayType, MessageSecurityMode, SecurityPolicy } = require("node-opcua");

const port = parseInt(process.argv[2] || "34246", 10);
const constituents = parseInt(process.argv[3] || "20", 10);

(async () => {
    const server = new OPCUAServer({
        port,
        resourcePath: "/",
        hostname: "localhost",
        // the client uses the None endpoint; Basic256Sha256 is listed so that endpoint offers user-name sign-in
        // (password RSA-encrypted with the server certificate)
        securityModes: [MessageSecurityMode.None, MessageSecurityMode.SignAndEncrypt],
        securityPolicies: [SecurityPolicy.None, SecurityPolicy.Basic256Sha256],
        allowAnonymous: true,
        // user-name sign-in when OPC_USER/OPC_PASSWORD are set
        userManager: { isValidUser: (u, p) => !!process.env.OPC_USER && u === process.env.OPC_USER && p === process.env.OPC_PASSWORD }
    });
    await server.initialize();
    const ns = server.engine.addressSpace.getOwnNamespace();
    const folder = (parent, name, id) => ns.addFolder(parent, { browseName: name, nodeId: "s=" + id });
    const variable = (parent, name, id, dataType, value, array) => ns.addVariable({
        organizedBy: parent, browseName: name, nodeId: "s=" + id, dataType,
        valueRank: array ? 1 : -1,
        accessLevel: "CurrentRead | CurrentWrite", userAccessLevel: "CurrentRead | CurrentWrite",
        value: new Variant({ dataType, arrayType: array ? VariantArrayType.Array : VariantArrayType.Scalar, value })
    });
    const root = folder(server.engine.addressSpace.rootFolder.objects, "BlueScan", "BlueScan");
    const sample = folder(root, "Sample", "BlueScan.Sample");
    variable(sample, "Name", "BlueScan.Sample.Name", DataType.String, "");
    variable(sample, "Description", "BlueScan.Sample.Description", DataType.String, "");
    variable(root, "Measurement", "BlueScan.Measurement", DataType.String, "");
    const product = folder(root, "Product", "BlueScan.Product");
    for (const n of ["Name", "Filename", "Productcode"]) variable(product, n, "BlueScan.Product." + n, DataType.String, "");
    variable(product, "available Products", "BlueScan.Product.available Products", DataType.String, [], true);
    variable(product, "available Productcodes", "BlueScan.Product.available Productcodes", DataType.String, [], true);
    const results = folder(root, "Results", "BlueScan.Results");
    variable(results, "n", "BlueScan.Results.n", DataType.Int32, 0);
    for (let c = 1; c <= constituents; c++) {
        const id = "BlueScan.Results.Constituent." + c;
        const f = folder(results, "Constituent " + c, id);
        variable(f, "Name", id + ".Name", DataType.String, "");
        variable(f, "Unit", id + ".Unit", DataType.String, "");
        for (const n of ["Value", "gH", "nH"]) variable(f, n, id + "." + n, DataType.Double, 0);
    }
    const spectrum = folder(root, "Spectrum", "BlueScan.Spectrum");
    for (const n of ["Name", "Filename", "Path"]) variable(spectrum, n, "BlueScan.Spectrum." + n, DataType.String, "");
    variable(root, "Error", "BlueScan.Error", DataType.String, "");
    variable(root, "Control", "BlueScan.Control", DataType.String, "");
    await server.start();
    console.log("OPC UA server listening on", server.getEndpointUrl());
    process.on("SIGINT", async () => { await server.shutdown(); process.exit(0); });
    process.on("SIGTERM", async () => { await server.shutdown(); process.exit(0); });
})();

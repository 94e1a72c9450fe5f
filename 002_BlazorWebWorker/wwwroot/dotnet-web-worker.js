// The web worker: starts the app's .NET WebAssembly runtime and answers each { id, method, args } message by calling
// the [JSExport] method named "Namespace.Class.Method" of the main assembly; posts back { id, result } or { id, error }.
import { dotnet } from "../../_framework/dotnet.js";

const exportsReady = (async () => {
    const { getAssemblyExports, getConfig } = await dotnet.create();
    return await getAssemblyExports(getConfig().mainAssemblyName);
})();

self.addEventListener("message", async (event) => {
    const { id, method, args } = event.data;
    try {
        const exports = await exportsReady;
        const target = String(method).split(".").reduce((scope, name) => scope?.[name], exports);
        if (typeof target !== "function") {
            throw new Error(`No [JSExport] method '${method}' in the main assembly.`);
        }
        self.postMessage({ id, result: await target(...args) });
    } catch (error) {
        self.postMessage({ id, error: String(error?.message ?? error) });
    }
});

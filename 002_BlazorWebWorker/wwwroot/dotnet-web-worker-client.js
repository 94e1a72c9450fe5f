// Starts dotnet-web-worker.js in a web worker and hands it calls of [JSExport] methods of the app's main assembly.
// createWorkerClient() -> { invoke(method, args), dispose() }; WebWorkerClient.cs is its .NET side.
export function createWorkerClient() {
    const worker = new Worker(new URL("./dotnet-web-worker.js", import.meta.url), { type: "module" });
    const pending = new Map();
    let nextId = 0;

    const fail = (error) => {
        for (const call of pending.values()) {
            call.reject(error);
        }
        pending.clear();
    };

    worker.addEventListener("message", (event) => {
        const { id, result, error } = event.data;
        const call = pending.get(id);
        if (!call) {
            return;
        }
        pending.delete(id);
        if (error !== undefined) {
            call.reject(new Error(error));
        } else {
            call.resolve(result);
        }
    });
    worker.addEventListener("error", (event) => fail(new Error(event.message || "The .NET web worker failed to start.")));

    return {
        invoke(method, args) {
            const id = ++nextId;
            return new Promise((resolve, reject) => {
                pending.set(id, { resolve, reject });
                worker.postMessage({ id, method, args: args ?? [] });
            });
        },
        dispose() {
            worker.terminate();
            fail(new Error("The .NET web worker was disposed."));
        }
    };
}

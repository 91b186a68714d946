/* Stand-in for the Windows advapi32.dll off Windows, built as libadvapi32.dll.so: its one export hands
   RegNotifyChangeKeyValue to the stand-in registry (stubs/Registry.cs), which registers itself once. */
typedef int (*notify_handler)(void *key, int watch_subtree, int notify_filter, void *event, int asynchronous);

static notify_handler handler;

void RegisterNotifyHandler(notify_handler registered) { handler = registered; }

int RegNotifyChangeKeyValue(void *key, int watch_subtree, int notify_filter, void *event, int asynchronous)
{
    return handler(key, watch_subtree, notify_filter, event, asynchronous);
}

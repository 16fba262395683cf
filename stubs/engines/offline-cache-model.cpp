// Stand-in for the offline-cache-model engine: the HTTP status check the service makes of every
// reply.
#include "engine.hpp"

ENGINE_VERSION(smcache_)

/// 0 for a success status (200-299), else non-zero.
ENGINE_EXPORT int smcache_validate_http_status(int statusCode)
{
    return statusCode >= 200 && statusCode <= 299 ? 0 : 1;
}

ENGINE_EXPORT int smcache_selftest()
{
    return smcache_validate_http_status(200) == 0 && smcache_validate_http_status(299) == 0 &&
        smcache_validate_http_status(199) != 0 && smcache_validate_http_status(404) != 0 ? 0 : 1;
}

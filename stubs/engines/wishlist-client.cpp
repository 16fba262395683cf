// Stand-in for the wishlist-client engine: the service only creates and destroys a wish list.
#include "engine.hpp"

#include <string>
#include <vector>

ENGINE_VERSION(smwsh_)

namespace {

/// A wish list: the ids of the albums wished for, empty when created.
struct Wishlist {
    std::vector<std::string> albumIds;
};

}  // namespace

ENGINE_EXPORT void* smwsh_create() { return new Wishlist(); }

ENGINE_EXPORT void smwsh_destroy(void* ctx) { delete static_cast<Wishlist*>(ctx); }

ENGINE_EXPORT int smwsh_selftest()
{
    auto* wishlist = static_cast<Wishlist*>(smwsh_create());
    bool ok = wishlist != nullptr && wishlist->albumIds.empty();
    smwsh_destroy(wishlist);
    return ok ? 0 : 1;
}

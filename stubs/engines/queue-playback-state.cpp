// Stand-in for the queue-playback-state engine: the play queue, kept in the order the tracks are
// given, with next, previous, jump and its state as JSON.
#include "engine.hpp"

#include <nlohmann/json.hpp>

using nlohmann::json;

ENGINE_VERSION(smq_)
ENGINE_FREE(smq_)

namespace {

/// The queue behind a handle: its track objects, the current position and the shuffle seed.
struct Queue {
    json tracks = json::array();
    int current = 0;
    unsigned long long seed = 0;

    int count() const { return static_cast<int>(tracks.size()); }
};

}  // namespace

ENGINE_EXPORT void* smq_create() { return new Queue(); }

ENGINE_EXPORT void smq_destroy(void* ctx) { delete static_cast<Queue*>(ctx); }

ENGINE_EXPORT int smq_set_tracks_json(void* ctx, const char* tracksJson, int startIndex, unsigned long long seed)
{
    json tracks = json::parse(engine::text(tracksJson), nullptr, false);
    if (ctx == nullptr || !tracks.is_array()) return 1;
    auto* queue = static_cast<Queue*>(ctx);
    queue->tracks = std::move(tracks);
    queue->current = startIndex;
    queue->seed = seed;
    return 0;
}

ENGINE_EXPORT int smq_next(void* ctx)
{
    auto* queue = static_cast<Queue*>(ctx);
    if (queue == nullptr || queue->current + 1 >= queue->count()) return 1;
    ++queue->current;
    return 0;
}

/// Past three seconds into a track, previous restarts it; before that it steps back.
ENGINE_EXPORT int smq_previous(void* ctx, double currentTimeSec)
{
    auto* queue = static_cast<Queue*>(ctx);
    if (queue == nullptr || queue->count() == 0) return 1;
    if (currentTimeSec > 3) return 0;
    if (queue->current <= 0) return 2;
    --queue->current;
    return 0;
}

ENGINE_EXPORT int smq_jump(void* ctx, int index)
{
    auto* queue = static_cast<Queue*>(ctx);
    if (queue == nullptr || index < 0 || index >= queue->count()) return 1;
    queue->current = index;
    return 0;
}

ENGINE_EXPORT char* smq_state_json(void* ctx)
{
    auto* queue = static_cast<Queue*>(ctx);
    if (queue == nullptr) return nullptr;
    bool inRange = queue->current >= 0 && queue->current < queue->count();
    return engine::give(json{
        {"index", queue->current},
        {"count", queue->count()},
        {"currentTrack", inRange ? queue->tracks[queue->current] : json(nullptr)},
    }.dump());
}

ENGINE_EXPORT int smq_selftest()
{
    void* ctx = smq_create();
    bool ok = smq_set_tracks_json(ctx, R"([{"title":"a"},{"title":"b"},{"title":"c"}])", 0, 7) == 0 &&
        smq_set_tracks_json(ctx, "{}", 0, 7) != 0 &&
        smq_next(ctx) == 0 && smq_jump(ctx, 2) == 0 && smq_next(ctx) != 0 && smq_jump(ctx, 3) != 0 &&
        smq_previous(ctx, 10) == 0 && smq_previous(ctx, 0) == 0;
    char* state = smq_state_json(ctx);
    ok = ok && state != nullptr &&
        json::parse(state) == json::parse(R"({"index":1,"count":3,"currentTrack":{"title":"b"}})");
    smq_free(state);
    smq_destroy(ctx);
    return ok ? 0 : 1;
}

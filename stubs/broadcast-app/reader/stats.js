// Stand-in for the match stats search on ACL Scorezone, which can't be reached here: the match is
// never open and its stats are never ready.
const DirectorStatsSearch = {
  prepare(document, match, final) {
    return 'waiting';
  },
  read(document, pathname, match) {
    return { ready: false };
  },
};

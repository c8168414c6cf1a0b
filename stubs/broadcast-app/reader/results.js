// Stand-in for the completed-results search on ACL Scorezone, which can't be reached here: the
// search page is never ready.
const DirectorResultSearch = {
  prepare(document, search) {
    return 'waiting';
  },
};
